// Stand-in for RmRBC.exe, the product's remote browser controller: a separate program that drives a
// browser for the client manager (AldeDor) and is not rebuilt here. This one drives no browser; it only
// answers the EasyIPC commands that AldeDor.App.Infrastructure.RmRBCAPI sends, so the client manager's
// side can run.
//
// Started as `RmRBC.exe <suffix>` (RmRBCAPI.GetReady, through UnelevatedStarter); the only argument is
// the EasyIPC suffix. The host (EasyIPC.NewHost in the client manager) keeps two 16 MB backing files,
// rm_easy_ipc_in_<suffix>.dat and rm_easy_ipc_out_<suffix>.dat, in its backup dir (the ConfigPath given
// to RmRBCAPI.Init). Named maps and named mutexes are per process on Mono, so EasyIPC.NewClient cannot
// work from here: this program maps those FILES directly. It looks for them in the working directory
// first, then in the directory named by the environment variable RMRBC_IPC_DIR (the caller passes the
// exe's folder as working directory, so normally set RMRBC_IPC_DIR to the ConfigPath).
//
// Protocol (EasyIPC, client side, mode 0): this program reads the "in" file and writes the "out" file.
// A slot: int32 length at 0, int32 extra length at 4, int32 magic 0x4D41524B ("MARK") at 8, UTF-8 JSON
// at 16, extra bytes at 16 + length rounded up to 16. A slot is full while the magic is MARK; the reader
// clears it by writing 0L at 0 and at 8. With no cross-process mutex the magic is the handshake: we write
// everything else first and the magic last; since the host writes its magic BEFORE its payload, a full
// "in" slot is read one poll (100 ms) after it is first seen, and only once its JSON parses.
// Commands {cmd, id, ...}: hello, navigate, exec-js (the script in the extra bytes) and shutdown are
// answered with {"cmd":"ack","ack":<cmd>,"rid":<id>} (exec-js adds "result": the script's value when
// it is a bare JSON literal, else "null", as a page returns for most scripts). Exits after acking
// shutdown, when the host is gone (hello's hostPid if it is not our own pid, the parent process, or the
// backing files deleted), or after RMRBC_IDLE_TIMEOUT_SECONDS (default 1800) without a command.
#nullable enable
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

static class Program
{
    const int Magic = 0x4D41524B; // "MARK"
    const int PollMs = 100;
    static MemoryMappedViewAccessor _in = null!, _out = null!;
    static string _inPath = "", _outPath = "";
    static int _hostPid, _parentPid;

    static int Main(string[] args)
    {
        if (args.Length < 1 || !long.TryParse(args[0], out long suffix))
        {
            Console.Error.WriteLine("usage: RmRBC.exe <ipc suffix>   (backing files in the working directory or $RMRBC_IPC_DIR)");
            return 2;
        }
        string? dir = FindDir(suffix);
        if (dir == null)
        {
            Console.Error.WriteLine($"[RmRBC] rm_easy_ipc_in/out_{suffix}.dat found neither in {Environment.CurrentDirectory} nor in $RMRBC_IPC_DIR");
            return 1;
        }
        _inPath = Path.Combine(dir, $"rm_easy_ipc_in_{suffix}.dat");
        _outPath = Path.Combine(dir, $"rm_easy_ipc_out_{suffix}.dat");
        using var inMap = MemoryMappedFile.CreateFromFile(_inPath, FileMode.Open, null, 0);
        using var outMap = MemoryMappedFile.CreateFromFile(_outPath, FileMode.Open, null, 0);
        using (_in = inMap.CreateViewAccessor())
        using (_out = outMap.CreateViewAccessor())
        {
            _parentPid = ParentPid();
            int idleSec = int.TryParse(Environment.GetEnvironmentVariable("RMRBC_IDLE_TIMEOUT_SECONDS"), out int s) && s > 0 ? s : 1800;
            Console.WriteLine($"[RmRBC] stand-in ready: suffix {suffix}, files in {dir}");
            var idle = Stopwatch.StartNew();
            bool seen = false;
            while (true)
            {
                Thread.Sleep(PollMs);
                if (HostGone()) { Console.WriteLine("[RmRBC] host gone, exiting"); return 0; }
                if (idle.Elapsed.TotalSeconds > idleSec) { Console.WriteLine("[RmRBC] idle timeout, exiting"); return 0; }
                if (_in.ReadInt32(8) != Magic) { seen = false; continue; }
                if (!seen) { seen = true; continue; } // the host writes its magic before its payload: read next poll
                var (json, extra) = ReadSlot();
                if (json == null) continue;
                idle.Restart();
                seen = false;
                if (Handle(json, extra)) return 0;
            }
        }
    }

    static string? FindDir(long suffix)
    {
        var dirs = new[] { Environment.CurrentDirectory, Environment.GetEnvironmentVariable("RMRBC_IPC_DIR") }
            .Where(d => !string.IsNullOrEmpty(d)).ToArray();
        for (int i = 0; i < 50; i++) // the host creates the files before starting us; allow a moment anyway
        {
            foreach (var d in dirs)
                if (File.Exists(Path.Combine(d, $"rm_easy_ipc_in_{suffix}.dat")) && File.Exists(Path.Combine(d, $"rm_easy_ipc_out_{suffix}.dat")))
                    return d;
            Thread.Sleep(PollMs);
        }
        return null;
    }

    static int Pad16(int n) => (n + 15) / 16 * 16;

    // Returns (null, null) while the slot is not complete yet (its JSON does not parse): try again next poll.
    static (JObject?, byte[]?) ReadSlot()
    {
        int len = _in.ReadInt32(0), extraLen = _in.ReadInt32(4);
        if (len <= 0 || 16 + Pad16(len) + Math.Max(extraLen, 0) > _in.Capacity) return (null, null);
        var bytes = new byte[len];
        _in.ReadArray(16, bytes, 0, len);
        JObject o;
        try { o = JObject.Parse(Encoding.UTF8.GetString(bytes).TrimEnd('\0')); }
        catch (Exception) { return (null, null); }
        byte[]? extra = null;
        if (extraLen > 0) { extra = new byte[extraLen]; _in.ReadArray(16 + Pad16(len), extra, 0, extraLen); }
        _in.Write(0, 0L);
        _in.Write(8, 0L);
        _in.Flush();
        return (o, extra);
    }

    // Returns true when the program should exit.
    static bool Handle(JObject cmd, byte[]? extra)
    {
        string name = (string?)cmd["cmd"] ?? "";
        Console.WriteLine($"[RmRBC] <- {cmd.ToString(Newtonsoft.Json.Formatting.None)}" + (extra != null ? $" (+{extra.Length} extra bytes)" : ""));
        if (name != "hello" && name != "navigate" && name != "exec-js" && name != "shutdown") return false;
        if (name == "hello" && cmd["hostPid"]?.Type == JTokenType.Integer) _hostPid = (int)cmd["hostPid"]!;
        var ack = new JObject { ["cmd"] = "ack", ["ack"] = name, ["rid"] = (string?)cmd["id"] };
        if (name == "exec-js") ack["result"] = JsResult(extra == null ? "" : Encoding.UTF8.GetString(extra));
        if (!Write(ack.ToString(Newtonsoft.Json.Formatting.None))) return true;
        if (name != "shutdown") return false;
        for (int i = 0; i < 50 && _out.ReadInt32(8) == Magic && !HostGone(); i++) Thread.Sleep(PollMs); // let the host take the ack
        Console.WriteLine("[RmRBC] shutdown");
        return true;
    }

    // A script that is a bare JSON literal (42, "text", true, null) yields its JSON text; anything else "null".
    static string JsResult(string js)
    {
        js = js.Trim().TrimEnd(';').Trim();
        try { var t = JToken.Parse(js); if (t is JValue) return t.ToString(Newtonsoft.Json.Formatting.None); }
        catch (Exception) { }
        return "null";
    }

    // Waits while the "out" slot is full (the host reads every 500 ms); false if the host is gone meanwhile.
    static bool Write(string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        while (_out.ReadInt32(8) == Magic)
        {
            if (HostGone()) return false;
            Thread.Sleep(PollMs);
        }
        _out.Write(0, bytes.Length);
        _out.Write(4, 0);
        _out.WriteArray(16, bytes, 0, bytes.Length);
        _out.Flush();
        Thread.MemoryBarrier();
        _out.Write(8, Magic); // last: marks the slot full
        _out.Flush();
        Console.WriteLine($"[RmRBC] -> {json}");
        return true;
    }

    static bool HostGone() =>
        !File.Exists(_inPath) || !File.Exists(_outPath) // the host deletes them when it disposes its EasyIPC
        || (_hostPid != 0 && _hostPid != Process.GetCurrentProcess().Id && !Alive(_hostPid)) // RmRBCAPI sends our own pid
        || (_parentPid > 1 && !Alive(_parentPid));

    static bool Alive(int pid)
    {
        if (Directory.Exists("/proc/self")) return Directory.Exists($"/proc/{pid}");
        try { return !Process.GetProcessById(pid).HasExited; } catch (Exception) { return false; }
    }

    // The starting process (Linux: from /proc/self/stat); 0 when unknown.
    static int ParentPid()
    {
        try
        {
            var stat = File.ReadAllText("/proc/self/stat");
            var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            return int.Parse(fields[1]);
        }
        catch (Exception) { return 0; }
    }
}
