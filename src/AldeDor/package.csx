// せど楽AIのパッケージ作成 (管理ツールの openSymerenAIPack から)
// Arg: {appPath, csPath, jsPath, verPath} の JSON
// verPath のバージョンで <バージョン (. を _ に)>.zip を appPath のフォルダの隣に作る。
// 中身は _CheckLatestVersion_AI / App.Installer.Install が展開して実行する形: appPath の中身、csPath を install.csx、jsPath を www/
var a = JsonConvert.DeserializeObject<Dictionary<string, string>>((string)Arg);
string version = File.ReadAllText(a["verPath"]).Trim();
string appDir = Path.GetFullPath(a["appPath"]).TrimEnd(Path.DirectorySeparatorChar);
string zipPath = Path.Combine(Path.GetDirectoryName(appDir), version.Replace(".", "_") + ".zip");

void Add(ZipArchive zip, string file, string name)
{
    using var to = zip.CreateEntry(name).Open();
    using var from = File.OpenRead(file);
    from.CopyTo(to);
}
void AddDir(ZipArchive zip, string dir, string prefix)
{
    dir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
    foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        Add(zip, file, prefix + file.Substring(dir.Length + 1).Replace('\\', '/'));
}

using (var zip = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create))
{
    AddDir(zip, appDir, "");
    Add(zip, a["csPath"], "install.csx");
    AddDir(zip, a["jsPath"], "www/");
}
CsHelper.Print($"[package] {zipPath} (version {version})");
return 1;
