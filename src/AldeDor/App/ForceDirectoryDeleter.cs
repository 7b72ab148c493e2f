namespace AldeDor.App
{
    /// <summary>読み取り専用属性を外してディレクトリごと削除する</summary>
    public static class ForceDirectoryDeleter
    {
        public static void Delete(string path)
        {
            // Directory.Delete throws on read-only files, so every file's attributes are reset
            // first.
            foreach (var f in Directory.GetFiles(path, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(path, true);
        }
    }
}

namespace AldeDor.App.Infrastructure
{
    public enum RBCResultStatus { Ok, Error, Timeout }
}
