/*
 * Runs and talks to a separate helper process over an inter-process channel, sending it commands
 * (hello, navigate, exec-js, shutdown) as JSON-serializable objects. Init stores the channel
 * directory, GetReady creates the host channel, starts the background loop, launches the process
 * and waits for its hello ack, and ShutDown undoes all of that so GetReady can run again. Every
 * awaited command carries a fresh Guid id that is registered in _CmdTrack before sending. Incoming
 * messages arrive through _DequeueCallback, are queued in _Cmds, and the loop in _ProcMain
 * dispatches "ack" messages that complete the waiter whose id matches the message's rid.
 */
#nullable enable

using Azure.Storage.Files.Shares.Models;
using Common;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Windows;
using App.Infrastructure; // EasyIPC

namespace AldeDor.App.Infrastructure
{
    public class RmRBCAPI
    {
        /// <summary>
        /// The helper process started by GetReady; disposed and cleared in ShutDown.
        /// </summary>
        private Process? _RBProc = null;
        /// <summary>
        /// Cancels _ProcMain; created together with _MainTask and disposed only after that task has
        /// finished.
        /// </summary>
        private CancellationTokenSource? _Cts = null;

        private const int _DefaultTimeoutValue = 60000; // 1min

        /// <summary>
        /// Set by Init and handed to EasyIPC.NewHost, so Init must run before GetReady.
        /// </summary>
        private string _DirOfMmf = string.Empty;
        private EasyIPC? _Ipc = null;

        private Task? _MainTask = null;

        /// <summary>
        /// Lazy uses its default thread-safe mode here, so concurrent first calls still build a
        /// single instance.
        /// </summary>
        public static RmRBCAPI Instance => _instance.Value;

        private ConcurrentDictionary<Guid, CMD> _CmdTrack = new ConcurrentDictionary<Guid, CMD>(); // 送る側と ack を処理するループの両方から触る
        /// <summary>
        /// Filled by the channel callback and drained by _ProcMain on another thread, so every
        /// access locks the queue itself.
        /// </summary>
        private Queue<ExpandoObject> _Cmds = new Queue<ExpandoObject>();

        #region Singleton
        private static readonly Lazy<RmRBCAPI> _instance = new(() => new RmRBCAPI());
        private RmRBCAPI() { }
        #endregion Singleton
        
        #region Wraps
        public bool Init(string pathToMmf)
        {
            try
            {
                _DirOfMmf = pathToMmf;
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return false;
            }
        }

        public async Task<RBCResultStatus> GetReady(int browser = 0)
        {
            // A live channel means GetReady already succeeded, so a second start is refused rather
            // than creating another host and process.
            if(_Ipc != null)
                return RBCResultStatus.Error;
            try
            {
                _Ipc = EasyIPC.NewHost(_DirOfMmf, _DequeueCallback);
                _Cts = new CancellationTokenSource();
                _MainTask = Task.Run(async () => { await _ProcMain(_Cts.Token); });
                var path = EnvManager.Instance.Get("RmRBCPath", @"C:\Users\devuser\source\repos\AldeDor\RmRBC\bin\Debug\net8.0-windows\RmRBC.exe");
                var parentDir = System.IO.Path.GetDirectoryName(path);
                // The channel's Suffix is the only command-line argument, passed together with the
                // executable's folder.
                _RBProc = UnelevatedStarter.StartUnelevatedProcess(path, $"{_Ipc.Suffix}", parentDir);
                // The hello message carries the browser type and the started process id, and uses
                // the default one-minute wait for its ack.
                var helloResult = await _PostAndGetResultAsync(new
                {
                    cmd = "hello",
                    browserType = browser,
                    hostPid = _RBProc!.Id,
                    id = Guid.NewGuid()
                });
                if (!helloResult.Item1)
                {
                    await ShutDown(); // 起動できなかった分を片付け、次の GetReady をやり直せるように
                    return RBCResultStatus.Error;
                }
                return RBCResultStatus.Ok;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // Same cleanup as the failed-hello path, so a thrown start leaves no half-open
                // channel or process behind.
                await ShutDown();
                return RBCResultStatus.Error;
            }

        }

        public async Task<RBCResultStatus> Navigate(string url, int timeout = _DefaultTimeoutValue)
        {
            try
            {
                Guid id = Guid.NewGuid();
                var cmd = new
                {
                    cmd = "navigate",
                    url = url,
                    id = id
                };
                // Succeeds once any ack with the matching rid arrives, and fails on timeout or
                // when GetReady has not run (_Ipc is null).
                var onNavigationResult = await _PostAndGetResultAsync(cmd, timeout);
                if (!onNavigationResult.Item1)
                    return RBCResultStatus.Error;
                return RBCResultStatus.Ok;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return RBCResultStatus.Error;
            }
        }

        public async Task<(RBCResultStatus, string)> ExecJs(string js)
        {
            if (string.IsNullOrEmpty(js))
                return (RBCResultStatus.Error, string.Empty);
            try
            {
                Guid id = Guid.NewGuid();
                var cmd = new
                {
                    cmd = "exec-js",
                    id = id
                };
                // The script goes as UTF-8 bytes in the extra payload rather than inside the JSON,
                // and the returned string comes from the ack's result field.
                var onJscallResult = await _PostAndGetResultAsync(cmd, _DefaultTimeoutValue, Encoding.UTF8.GetBytes(js));
                if (!onJscallResult.Item1)
                    return (RBCResultStatus.Error, string.Empty);
                return (RBCResultStatus.Ok, onJscallResult.Item2);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return (RBCResultStatus.Error, string.Empty);
            }
        }

        public async Task<RBCResultStatus> ShutDown(int waitTimer = _DefaultTimeoutValue)
        {
            if (_Ipc == null)
                return RBCResultStatus.Ok;
            try
            {
                // Only a process that is still running gets a shutdown request; in every case the
                // finally block still disposes the channel and stops the loop.
                if (_RBProc != null && _RBProc.HasExited == false)
                {
                    Guid id = Guid.NewGuid();
                    var cmd = new
                    {
                        cmd = "shutdown",
                        id = id
                    };
                    // If the request cannot be queued, the process tree is killed at once instead
                    // of waiting for it to exit by itself.
                    if (!_Ipc.Enqueue(cmd))
                    {
                        _RBProc.Kill(true);
                        if (!_RBProc.WaitForExit(waitTimer))
                            return RBCResultStatus.Timeout;
                        return RBCResultStatus.Ok;
                    }
                    // Worst case is two waits: with the default 60000 ms this is up to a minute
                    // for a graceful exit plus another minute after Kill, then Timeout.
                    if (!_RBProc.WaitForExit(waitTimer))
                    {
                        _RBProc.Kill(true);
                        if (!_RBProc.WaitForExit(waitTimer))
                            return RBCResultStatus.Timeout;
                    }
                    return RBCResultStatus.Ok;
                }
                return RBCResultStatus.Ok;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return RBCResultStatus.Error;
            }
            finally
            {
                _RBProc?.Dispose();
                _RBProc = null;

                // _Ipc cannot be null here because of the check at the top, and it is disposed
                // before the loop is cancelled.
                await _Ipc.DisposeAsync();
                _Ipc = null;

                if (_Cts != null && _MainTask != null)
                {
                    _Cts.Cancel();
                    // The loop checks the token only between iterations and sleeps 500 ms when
                    // idle, so this await can take up to about half a second.
                    await _MainTask;
                    _MainTask = null;

                    _Cts.Dispose();
                    _Cts = null;
                }
            }
        }
        #endregion Wraps

        

        #region Common
        /// <summary>
        /// Invoked by the channel for each incoming message; it only parses and queues, leaving the
        /// handling to _ProcMain.
        /// </summary>
        private void _DequeueCallback(string payload, byte[]? extra)
        {
            if (string.IsNullOrEmpty(payload))
                return;
            try
            {
                Console.WriteLine("[RBC Dequeue] " + payload);
                ExpandoObject? o = Newtonsoft.Json.JsonConvert.DeserializeObject<ExpandoObject>(payload);
                if (o == null)
                    return;
                dynamic dobj = o;
                // Extra bytes are attached to the parsed object under __extra_payload so handlers
                // get the message and its binary part together.
                dobj.__extra_payload = extra;
                lock (_Cmds)
                {
                    // Invocation for result.
                    _Cmds.Enqueue(o);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // Unparsable JSON is logged with its raw text and dropped.
                Console.WriteLine("(raw string) " + payload);
            }
        }

        /// <summary>
        /// Send command and await its result.
        /// Timeout defaults to 60sec.
        /// </summary>
        private async Task<(bool, string)> _PostAndGetResultAsync(object obj, int timeout = _DefaultTimeoutValue, byte[]? extra = null)
        {
            if (_Ipc == null)
                return (false, string.Empty);
            try
            {
                // The id is read from the command object itself, so callers must include a Guid
                // id; the peer must echo it back as rid.
                Guid id = obj.Val<Guid>("id");
                // Registered before Enqueue so an ack that arrives very quickly still finds its
                // entry.
                _CmdTrack[id] = new CMD();
                if (!_Ipc.Enqueue(obj, extra))
                {
                    _CmdTrack.TryRemove(id, out _);
                    return (false, string.Empty);
                }
                // await result or timeout
                Task timeoutDelay = Task.Delay(timeout);
                var done = await Task.WhenAny(_CmdTrack[id].waiter.Task, timeoutDelay);
                if (done == timeoutDelay)
                {
                    _CmdTrack[id].status = RBCResultStatus.Error;
                    _CmdTrack[id].resultString = "timeout";
                    // After removal, a late ack for this id finds no entry in _Cmd_Ack and is
                    // ignored.
                    _CmdTrack.TryRemove(id, out _);
                    return (false, string.Empty);
                }
                // Only exec-js acks set a result, so other commands return true with an empty
                // string.
                string result = _CmdTrack[id].resultString;
                _CmdTrack.TryRemove(id, out _);
                return (true, result);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return (false, string.Empty);
            }
        }
        #endregion Common

        #region Main
        private async Task _ProcMain(CancellationToken cts)
        {
            while (!cts.IsCancellationRequested)
            {
                bool got = false;
                ExpandoObject? o = null;
                lock (_Cmds)
                {
                    got = _Cmds.TryDequeue(out o);
                }
                if (!got || o == null)
                {
                    // Polls every 500 ms when the queue is empty.
                    await Task.Delay(500);
                    continue;
                }
                try
                {
                    await _HandleCmd(o);
                }
                catch (Exception e)
                {
                    // Handler errors (for example a malformed rid) are logged so one bad message
                    // does not stop the loop.
                    Console.WriteLine(e.ToString());
                }
            }
            Console.WriteLine("[RmRBCAPI] main loop exited.");
        }

        private async Task _HandleCmd(ExpandoObject dobj)
        {
            if (dobj.Has("cmd"))
            {
                // Message names not in this map are ignored without error.
                Dictionary<string, Func<ExpandoObject, Task>> map = new()
                {
                    { "ack", _Cmd_Ack }
                };
                dynamic dyn = dobj;
                if (map.ContainsKey(dyn.cmd))
                    await map[dyn.cmd](dobj);
            }
        }

        private async Task _Cmd_Ack(ExpandoObject dobj)
        {
            if (!dobj.Has("rid"))
                return;
            dynamic dyn = dobj;
            // Reading a missing member of an ExpandoObject through dynamic throws, so an ack
            // without an ack field ends in the catch in _ProcMain.
            string callback = dyn.ack;
            // Parsing ToString() accepts rid whether the JSON gave it as a string or another
            // value, and Guid.Parse throws on malformed text.
            Guid rid = Guid.Parse(dyn.rid.ToString());
            if (_CmdTrack.TryGetValue(rid, out CMD cmd))
            {
                if(callback == "exec-js")
                    cmd.resultString = dyn.result;
                // TrySetResult makes duplicate acks for the same id harmless.
                cmd.waiter.TrySetResult();
            }
        }
        #endregion Main

        /// <summary>
        /// String-valued set of three fixed instances, compared by reference.
        /// </summary>
        public sealed class CmdStatus
        {
            public string Value { get; }

            private CmdStatus(string value) => Value = value;

            public static IEnumerable<CmdStatus> All
            {
                get
                {
                    yield return None;
                    yield return Processing;
                    yield return Done;
                }
            }

            public static readonly CmdStatus None = new CmdStatus("None");
            public static readonly CmdStatus Processing = new CmdStatus("Processing");
            public static readonly CmdStatus Done = new CmdStatus("Done");

            /// <summary>
            /// Matching is exact and case-sensitive: FromString("Done") returns Done, while "done"
            /// or null falls back to None.
            /// </summary>
            public static CmdStatus FromString(string value) =>
                All.FirstOrDefault(s => s.Value == value) ?? None;

            public override string ToString() => Value;
        }


        /// <summary>
        /// Per-request tracking entry held in _CmdTrack from send until the result is read or the
        /// wait times out.
        /// </summary>
        private class CMD
        {
            public RBCResultStatus status { get; set; } = RBCResultStatus.Ok;
            /// <summary>
            /// Completed by _Cmd_Ack, which is what releases the WhenAny in _PostAndGetResultAsync.
            /// </summary>
            public TaskCompletionSource waiter = new TaskCompletionSource();
            public string resultString { get; set; } = string.Empty;
        }


        public static string SharedFileFullPath { get; set; } = string.Empty;
    }
}
