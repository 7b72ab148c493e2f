using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace App.Infrastructure
{
    /// <summary>
    /// 高速記憶體 ipc
    /// 容許自訂資料串流
    /// 讓兩端能各自成為生產者和消費者
    /// 
    /// 其中兩者，一個是 host，一個是 client
    /// host 負責開啟兩個記憶體映射檔案，並且開啟一個 mutex，並且等待 client 的連接。
    /// client 可以是動態連接結構，意思是可以多個 client 連接到同一個 host，都可以是不當下發生的主體之一
    /// 之所以可以如此，是因為魔幻數以及杯 mutex 鎖不會互相干擾而保證一個的資訊完整性
    /// </summary>
    public class EasyIPC:IDisposable,IAsyncDisposable
    {
        /// <summary>
        /// 內存映射尺寸固定為 16MB
        /// 如果需要更大尺寸，請修改這個常數
        /// 如果更小尺寸足夠滿足，也可以修改這個常數以節省資源
        /// </summary>
        private const int _MapSize = 16 * 1024 * 1024;

        /// <summary>
        /// 魔幻數固定，為了易於分辨數據區塊的開頭，並且避免誤讀垃圾數據
        /// </summary>
        private const int _Magic = 0x4D41524B; // "MARK"

        /// <summary>
        /// 長度 nnn 能被 16 整除，如果不是，則向上取整到 16 的倍數
        /// </summary>
        private int Padding(int n) { return n % 16 == 0 ? n : ((n / 16 + 1) * 16);}

        /// <summary>
        /// Each map is a single-message slot. int32 payload length is at 0, int32 extra length at
        /// 4, int32 magic at 8, UTF-8 payload from 16, and extra from 16 + Padding(length); e.g. a
        /// 20-byte payload puts extra at 48. RMEasyIpcIn carries host to client and RMEasyIpcOut
        /// carries client to host. The whole message must fit in 16 MB, or the write throws and
        /// returns false.
        /// </summary>
        private MemoryMappedFile? _InMemMap { get; set; } = null;
        private MemoryMappedViewAccessor? _AccessorIn { get; set; } = null;

        private MemoryMappedFile? _OutMemMap { get; set; } = null;
        private MemoryMappedViewAccessor? _AccessorOut { get; set; } = null;

        /// <summary>
        /// dequeue 建議背景工作
        /// </summary>
        private CancellationTokenSource? _Cts { set; get; } = null;
        private Task? _DequeueTask { set; get; } = null;

        /// <summary>
        /// 避免併發混雜用的互斥鎖
        /// </summary>
        private Mutex? _GlobalMutex { set; get; } = null;
        /// <summary>
        /// Instances come only from NewHost or NewClient.
        /// </summary>
        private EasyIPC() { }

        /// <summary>
        /// IPC 物件名稱後綴，避免多個 IPC 物件同時發生時互相干擾
        /// </summary>
        public long Suffix { get; set; } = 0;

        /// 接下來有一系列 MMF 名稱
        /// RMEasyIpcIn{suffix}
        ///   - 對 host 而言，本片空間用於提供 in 串流服務
        ///   - 對 client 而言，本片空間用於提供 out 串流服務
        /// RMEasyIpcOut{suffix}
        ///   - 對 host 而言，本片空間用於提供 out 串流服務
        ///   - 對 client 而言，本片空間用於提供 in 串流服務
        /// backup - 避免重大災害引發資料遺失，將資料備份在檔案中
        /// rm_easy_ipc_in_{suffix}.dat
        /// rm_easy_ipc_out_{suffix}.dat
        /// 由 host 負責備份，client 自求多福
        private string _InMapName { get { return $"RMEasyIpcIn{Suffix}"; } }
        private string _OutMapName { get { return $"RMEasyIpcOut{Suffix}"; } }
        private string _BackupFileDir { set; get; }
        private string _InMapFilePath { get { return Path.Combine(_BackupFileDir, $"rm_easy_ipc_in_{Suffix}.dat"); } }
        private string _OutMapFilePath { get { return Path.Combine(_BackupFileDir, $"rm_easy_ipc_out_{Suffix}.dat"); } }

        /// <summary>
        /// 全域互斥鎖，避免併發混雜用
        /// </summary>
        private string _GlobalMutexName { get { return $"Global\\RMEasyIpcMutex{Suffix}"; } }

        private Action<string/*json_data*/, byte[]/*extra*/>? _DequeueCallback;

        /// <summary>
        /// host 模式專用 / client 模式專用
        /// </summary>
        private int _Mode;
        public static EasyIPC NewHost(string pathToBackupFile, Action<string, byte[]>? dequeueCallback = null)
        {
            EasyIPC ipc = new EasyIPC();
            ipc._InitHost(pathToBackupFile, dequeueCallback);
            return ipc;
        }
        public void _InitHost(string pathToBackupFile, Action<string, byte[]>? dequeueCallback = null)
        {
            // Clients must be given this Suffix to find the maps and mutex. Two hosts started in
            // the same millisecond would share names.
            Suffix = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Console.WriteLine($"[easy ipc] initializing host with suffix {Suffix}...");

            _BackupFileDir = pathToBackupFile;
            Console.WriteLine($"[easy ipc] initializing host mmf in dir {_BackupFileDir}...");

            // The "Global\" prefix makes the mutex visible across sessions. Its ACL allows
            // Everyone, so a client under another account can open it.
            _GlobalMutex = new Mutex(false, _GlobalMutexName);
            __ApplySecurityToMutex(_GlobalMutex);

            byte[] blank = new byte[1024];

            void __CreateBackupFile(string filePath, int size)
            {
                // 1) 建立檔案並指定大小
                using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    // The backing file is zero-filled to the full map size before mapping, so file
                    // and map sizes match and every header starts at zero.
                    fs.SetLength(size);
                    fs.Write(new byte[size]); // 清空
                }

                // 2) 設定 ACL
                try {
                var fi = new FileInfo(filePath);
                // Adds an allow rule for the current user. Existing rules are kept. Where ACLs are
                // unsupported the file keeps its default permissions.
                var sid = WindowsIdentity.GetCurrent().User; // 只給自己的帳號 (不讓其他帳號讀寫訊息)
                var acl = fi.GetAccessControl();
                acl.AddAccessRule(new FileSystemAccessRule(
                    sid, FileSystemRights.FullControl, AccessControlType.Allow));
                fi.SetAccessControl(acl);
                } catch (Exception e) when (e is PlatformNotSupportedException || e is NotImplementedException) { } // Mono では ACL を設定できない
            }
            void __ApplySecurityToMutex(Mutex mutex)
            {
                var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                var rule = new MutexAccessRule(
                    everyone,
                    MutexRights.FullControl,
                    AccessControlType.Allow);

                var sec = new MutexSecurity();
                sec.AddAccessRule(rule);
                try { mutex.SetAccessControl(sec); } catch (PlatformNotSupportedException) { } // Mono では ACL を設定できない
            }

            // 0) 先建立備份檔案
            __CreateBackupFile(_InMapFilePath, _MapSize);
            __CreateBackupFile(_OutMapFilePath, _MapSize);
            // 1) 建立記憶體映射檔案
            _InMemMap = MemoryMappedFile.CreateFromFile(_InMapFilePath, FileMode.OpenOrCreate, _InMapName, _MapSize);
            _AccessorIn = _InMemMap.CreateViewAccessor();

            _OutMemMap = MemoryMappedFile.CreateFromFile(_OutMapFilePath, FileMode.OpenOrCreate, _OutMapName, _MapSize);
            _AccessorOut = _OutMemMap.CreateViewAccessor();

            // 1.x) 清一下
            _AccessorIn.WriteArray(0, blank, 0, blank.Length);
            _AccessorOut.WriteArray(0, blank, 0, blank.Length);

            _DequeueCallback = dequeueCallback;
            _Mode = 1;
            _Cts = new CancellationTokenSource();
            // LongRunning gives the loop its own thread. The loop blocks with Wait and would
            // otherwise hold a pool thread.
            _DequeueTask = Task.Factory.StartNew(
                () => { _DequeueLoop(_Cts.Token); },
                CancellationToken.None,
                TaskCreationOptions.LongRunning, // hint the scheduler this will run a long time
                TaskScheduler.Default
            );
            Console.WriteLine("[easy ipc] succeeded to initialize. (mode: host)");
        }

        /// <summary>
        /// suffix must equal the host's Suffix. OpenExisting throws when the maps or mutex do not
        /// exist, and _InitClient logs and rethrows.
        /// </summary>
        public static EasyIPC NewClient(long suffix, Action<string, byte[]>? dequeueCallback = null)
        {
            EasyIPC ipc = new EasyIPC();
            ipc._InitClient(suffix, dequeueCallback);
            return ipc;
        }
        private void _InitClient(long suffix, Action<string, byte[]>? dequeueCallback = null)
        {
            try
            {
                // 1) 打開已存在的記憶體映射檔案
                Suffix = suffix;

                Console.WriteLine($"[easy ipc] initializing client with suffix {Suffix}...");
                _InMemMap = MemoryMappedFile.OpenExisting(_InMapName);
                if(_InMemMap == null)
                {
                    Console.WriteLine($"[easy ipc] memory mapped file `{_InMapName}` not found.");
                    return;
                }

                _OutMemMap = MemoryMappedFile.OpenExisting(_OutMapName);
                if(_OutMemMap == null)
                {
                    Console.WriteLine($"[easy ipc] memory mapped file `{_OutMapName}` not found.");
                    return;
                }

                _AccessorIn = _InMemMap.CreateViewAccessor();
                _AccessorOut = _OutMemMap.CreateViewAccessor();

                _GlobalMutex = Mutex.OpenExisting(_GlobalMutexName);

                _DequeueCallback = dequeueCallback;
                // 0 = client, 1 = host. This picks which map is written and which is read, and
                // whether backup files are deleted on exit.
                _Mode = 0;
                _Cts = new CancellationTokenSource();
                _DequeueTask = Task.Factory.StartNew(() => { _DequeueLoop(_Cts.Token); },
                    CancellationToken.None,
                    TaskCreationOptions.LongRunning, // hint the scheduler this will run a long time
                    TaskScheduler.Default);
                Console.WriteLine($"[easy ipc] succeeded to initialize. (mode: client)");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[easy ipc] init fails\r\n{ex.ToString()}");
                throw;
            }
        }
        public virtual void Dispose()
        {
            ExitAsync().GetAwaiter().GetResult();
        }
        public virtual async ValueTask DisposeAsync()
        {
            await ExitAsync();
        }
        /// <summary>
        /// The loop is cancelled and awaited before the accessors are disposed, so it never touches
        /// a disposed accessor. A second call finds every field null and, for a host, only retries
        /// the file deletion.
        /// </summary>
        public async Task ExitAsync()
        {
            if (_DequeueTask != null && _Cts!=null)
            {
                _Cts.Cancel();
                // Cancellation is seen only between polls, so this can wait about 500 ms.
                await _DequeueTask;
                _Cts.Dispose();
                _Cts = null;
            }
            if(_AccessorIn!= null)
            {
                _AccessorIn.Dispose();
                _AccessorIn = null;
            }
            if( _AccessorOut != null)
            {
                _AccessorOut.Dispose();
                _AccessorOut = null;
            }

            if(_InMemMap != null)
            {
                _InMemMap.Dispose();
                _InMemMap = null;
            }

            if(_OutMemMap != null)
            {
                _OutMemMap.Dispose();   
                _OutMemMap = null;
            }

            if (_GlobalMutex != null)
            {
                _GlobalMutex.Dispose();
                _GlobalMutex = null;
            }

            _DequeueCallback = null;

            // Deletion runs after the maps holding the files open are disposed. Only the host
            // deletes them.
            if(_Mode == 1)
            {
                // host 則會刪掉分段檔案
                try
                {
                    if (File.Exists(_InMapFilePath))
                        File.Delete(_InMapFilePath);
                    if (File.Exists(_OutMapFilePath))
                        File.Delete(_OutMapFilePath);
                }
                catch(Exception ex)
                {
                    Console.WriteLine($"[easy ipc] failed to delete backup files\r\n{ex.ToString()}");
                }
            }
        }


        /// <summary>
        /// 將 object 轉換為 JSON 後，寫入 shm 和 backup 檔案
        /// </summary>
        public bool Enqueue(object obj, byte[] extra = null)
        {
            // Serialized once. Up to 4 attempts 500 ms apart, so a slot the peer has not drained
            // fails after about 2 s of blocking.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(obj);

            int ENQUEUE_MAX_RETRY = 4;
            for (int i = 0; i < ENQUEUE_MAX_RETRY; i++)
            {
                if (_InternalWrite(json, extra))
                {
                    return true;
                }
                Task.Delay(500).Wait();
            }

            return false;
        }

        /// <summary>
        /// 監控迴圈
        /// </summary>
        private void _DequeueLoop(CancellationToken ct)
        {
            Console.WriteLine($"[easy ipc] dequeue thread start and entering loop");
            // One message at most per 500 ms poll. Delivery latency is up to 500 ms, and each
            // direction passes at most about two messages per second.
            while (!ct.IsCancellationRequested)
            {
                var (success, payload, extra) = _Fetch();
                if (success && _DequeueCallback != null)
                {
                    // Runs on the dequeue thread after _Fetch has released the mutex. A slow
                    // callback delays the next poll.
                    try { _DequeueCallback(payload, extra); }
                    catch (Exception ex) { Console.WriteLine($"[easy ipc] (callback exception)\r\n{ex}"); } // 一則出錯也繼續收下一則
                }

                Task.Delay(500).Wait();
            }

            Console.WriteLine($"[easy ipc] dequeue thread stopped.");
        }

        /// <summary>
        /// 內部寫入函式
        /// </summary>
        private bool _InternalWrite(string payload, byte[] extra)
        {
            if (_GlobalMutex == null || _AccessorOut == null || _AccessorIn == null)
            {
                return false;
            }

            // Serializes writer and reader across processes. WaitOne has no timeout.
            _GlobalMutex.WaitOne();
            try
            {
                // Checked inside the try, so the finally still releases the mutex.
                if (string.IsNullOrEmpty(payload))
                {
                    return false;
                }

                var bytes = Encoding.UTF8.GetBytes(payload);
                if(_Mode == 0)
                {
                    int magic;
                    // Magic still set means the peer has not consumed the previous message. The
                    // slot holds one message, so this write is refused and Enqueue retries.
                    _AccessorOut.Read(8, out magic); // 魔幻數
                    if (magic == _Magic)
                    {
                        // 一開始就發現 IPC WRITE 有人同時作业，會略過本次寫入或背景線程數肯繼續等待成功寫入
                        // API 會自行重試三次
                        return false;
                    }

                    _AccessorOut.Write(0, bytes.Length); // 長度
                    if (extra != null && extra.Length > 0)
                        _AccessorOut.Write(4, extra.Length); // extra 長度
                    else
                        _AccessorOut.Write(4, 0); // extra 長度

                    _AccessorOut.WriteArray(16, bytes, 0, bytes.Length); // 資料
                    if (extra != null && extra.Length > 0)
                    {
                        // Extra starts at the next 16-byte boundary after the payload.
                        _AccessorOut.WriteArray(16 + Padding(bytes.Length), extra, 0, extra.Length); // extra 資料
                    }

                    // 魔幻數必須最後寫入：資料寫完才讓對方讀，寫不下而失敗時也不留下標記
                    _AccessorOut.Write(8, _Magic);
                    _AccessorOut.Flush();

                }
                else
                {
                    // Host side: the same protocol, written into the In map that the client reads.
                    int magic;
                    _AccessorIn.Read(8, out magic); // 魔幻數
                    if (magic == _Magic)
                    {
                        // 一開始就發現 IPC WRITE 有人同時作业，會略過本次寫入或背景線程數肯繼續等待成功寫入
                        // API 會自行重試三次
                        return false;
                    }

                    _AccessorIn.Write(0, bytes.Length); // 長度
                    if (extra != null && extra.Length > 0)
                        _AccessorIn.Write(4, extra.Length); // extra 長度
                    else
                        _AccessorIn.Write(4, 0); // extra 長度

                    _AccessorIn.WriteArray(16, bytes, 0, bytes.Length); // 資料
                    if (extra != null && extra.Length > 0)
                    {
                        _AccessorIn.WriteArray(16 + Padding(bytes.Length), extra, 0, extra.Length); // extra 資料
                    }

                    // 魔幻數必須最後寫入：資料寫完才讓對方讀，寫不下而失敗時也不留下標記
                    _AccessorIn.Write(8, _Magic);
                    _AccessorIn.Flush();
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[easy ipc] (exception)\r\n{ex.ToString()}");
                return false;
            }
            finally
            {
                _GlobalMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Takes at most one message from the peer's map. Returns (false, "", null) when none is
        /// waiting.
        /// </summary>
        private (bool, string, byte[]) _Fetch()
        {
            if (_GlobalMutex == null || _AccessorOut == null || _AccessorIn == null)
            {
                return (false, string.Empty, null);
            }

            _GlobalMutex.WaitOne();
            try
            {
                // The client reads the In map and the host the Out map, the opposite of the maps
                // each side writes in _InternalWrite.
                if (_Mode == 0)
                {
                    int magic;
                    _AccessorIn.Read(8, out magic); // 魔幻數
                    if (magic != _Magic)
                    {
                        return (false, string.Empty, null);
                    }

                    int length;
                    _AccessorIn.Read(0, out length); // 長度
                    if (length <= 0)
                    {
                        return (false, string.Empty, null);
                    }

                    int extraLength = 0;
                    _AccessorIn.Read(4, out extraLength); // extra 長度

                    byte[] bytes = new byte[length];
                    _AccessorIn.ReadArray(16, bytes, 0, length); // 資料
                    // Trailing NUL bytes are removed from the decoded text.
                    string payload = Encoding.UTF8.GetString(bytes).TrimEnd('\0');

                    byte[] extraBytes = null;
                    if (extraLength > 0)
                    {
                        extraBytes = new byte[extraLength];
                        _AccessorIn.ReadArray(16 + Padding(length), extraBytes, 0, extraLength); // extra 資料
                    }

                    // Write(0, 0L) writes 8 bytes, zeroing both the payload and extra lengths.
                    // Write(8, 0L) zeroes the magic, which is what frees the slot for the next
                    // writer.
                    _AccessorIn.Write(0, 0L); // 清除長度
                    _AccessorIn.Write(8, 0L); // 清除魔幻數
                    _AccessorIn.Flush(); // 確保寫入

                    return (true, payload, extraBytes);

                }
                else
                {
                    int magic;
                    _AccessorOut.Read(8, out magic); // 魔幻數
                    if (magic != _Magic)
                    {
                        return (false, string.Empty, null);
                    }

                    int length;
                    _AccessorOut.Read(0, out length); // 長度
                    if (length <= 0)
                    {
                        return (false, string.Empty, null);
                    }

                    int extraLength = 0;
                    _AccessorOut.Read(4, out extraLength); // extra 長度

                    byte[] bytes = new byte[length];
                    _AccessorOut.ReadArray(16, bytes, 0, length); // 資料
                    string payload = Encoding.UTF8.GetString(bytes).TrimEnd('\0');

                    byte[] extraBytes = null;
                    if (extraLength > 0)
                    {
                        extraBytes = new byte[extraLength];
                        _AccessorOut.ReadArray(16 + Padding(length), extraBytes, 0, extraLength); // extra 資料
                    }

                    // Same clearing as the client branch, on the Out map.
                    _AccessorOut.Write(0, 0L); // 清除長度
                    _AccessorOut.Write(8, 0L); // 清除魔幻數
                    _AccessorOut.Flush(); // 確保寫入

                    return (true, payload, extraBytes);
                }
                
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[easy ipc] (_Fetch:exception)\r\n{ex.ToString()}");
                (_Mode == 0 ? _AccessorIn : _AccessorOut).Write(8, 0L); // 讀不了的區塊清掉標記，以免通道一直卡住
                return (false, string.Empty, null);
            }
            finally
            {
                _GlobalMutex.ReleaseMutex();
            }
        }
    }
}
