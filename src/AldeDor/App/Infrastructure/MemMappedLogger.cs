/*
 * Shares a log ring buffer between processes through two named memory-mapped files. A 4096-byte
 * management map holds the write tail, the read position and the unsent byte count at offsets 0, 8
 * and 16, and a 16 MiB data map holds linked entries. One process calls InitServer, which
 * recreates and zeroes the backing files, creates the named mutex and signal event, and starts a
 * background loop; other processes call InitClient to open the same objects by name. WriteLog
 * appends an entry under the global mutex and sets the event once unsent bytes reach the flush
 * size. The loop then copies a batch out under the mutex, sends it to BigQuery outside it, and
 * appends the batch again if sending fails.
 */
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Security.AccessControl;
using System.Security.Principal;

namespace App.Infrastructure;

public class MemMappedLogger
{
    // --- MemMap名などの共通定数 ---
    private const string ManageMapName = "AldeDorManMap";
    private const int ManageMapSize = 4096;
    private const string MapName = "AldeDorMap";
    private const int MapSize = 1024 * 1024 * 16;

    // --- シングルトンインスタンス ---
    private static readonly Lazy<MemMappedLogger> _instance =
        new Lazy<MemMappedLogger>(() => new MemMappedLogger());
    public static MemMappedLogger Instance => _instance.Value;

    // --- マッピングファイル ---
    private MemoryMappedFile? _ManageMemMap;
    private MemoryMappedFile? _DataMemMap;
    /// <summary>
    /// MapSize is a power of two, so masking an offset with this value gives its position inside
    /// the data map; offsets stored in entries and in the management map can grow past MapSize.
    /// </summary>
    private const ulong _Mask = MapSize - 1;

    // --- Mutex ---
    private static Mutex _GlobalMutex = null!;
    private const string _GlobalMutexName = "Global\\SymerenLogMutex";

    // --- Event ---
    private const string _LogSignalEventName = "Global\\SymerenLogSignal";
    private EventWaitHandle? _LogSignalEvent;

    // --- BackupFile ---
    private string _BackupFileDir;
    
    // --- Consts ---
    private const long _LogFlushLimit = 1024 * 60 * 2;
    /// <summary>
    /// Unsent byte count that triggers a flush, and also the minimum batch a flush reads; defaults
    /// to 122,880 bytes.
    /// </summary>
    private long _FlushSize = _LogFlushLimit;

    private MemMappedLogger() { }


    // 文字列を8バイト境界まで切り上げるヘルパー
    private static int PadTo8(int length) => (length + 7) / 8 * 8;

    /// <summary>
    /// Fields are filled by accessor reads of offsets 0, 8 and 16 and only reach the map when
    /// written back explicitly.
    /// </summary>
    private struct ManageInfo
    {
        public long Current;             // 現在の書き込み位置
        public long RecordedLogOffset;   // 最後に記録した位置
        public long Unrecorded;          // 未記録データ量
    }

    /// <summary>
    /// Entry layout in the data map: Next at +0, Length at +8 counting the 16-byte header and
    /// padding, and UTF-8 text from +16 zero-padded to a multiple of 8; a Length of 0 means nothing
    /// was written there and -1 marks the slot after the newest entry.
    /// </summary>
    private struct LogEntry
    {
        public long Next;                // 次のエントリーの位置
        public long Length;              // エントリー長
        public byte[] Data;              // データ
    }

    /// <summary>
    /// アプリケーション起動時に必ず呼ぶ。
    /// マッピングファイルを作成してオープンし、
    /// ManageMapと全エントリのMapを初期化(Length=0)する。
    /// </summary>
    public void InitServer(string pathToBackupFile, int flushSize = (int)_LogFlushLimit)
    {
        _BackupFileDir = pathToBackupFile;
        _FlushSize = flushSize;

        // Grants the world SID full control so processes under other accounts can open the mutex
        // and event by name; where ACLs are unsupported the rule is skipped.
        var sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        MutexAccessRule mar = new(sid, MutexRights.FullControl, AccessControlType.Allow);
        MutexSecurity ms = new();
        ms.AddAccessRule(mar);
        _GlobalMutex = new Mutex(false, _GlobalMutexName);
        try { _GlobalMutex.SetAccessControl(ms); } catch (PlatformNotSupportedException) { } // Mono では ACL を設定できない


        // バックアップファイル作成
        var man = new byte[ManageMapSize];
        var buf = new byte[MapSize];

        // FileMode.Create truncates existing files, so entries left from a previous run are
        // discarded before the maps are opened.
        __CreateBackupFile(Path.Combine(_BackupFileDir, "logbuffer_man.dat"), ManageMapSize);
        __CreateBackupFile(Path.Combine(_BackupFileDir, "logbuffer.dat"), MapSize);
        
        // These map names are what InitClient opens, so the server must initialize first or the
        // client's OpenExisting calls throw.
        _ManageMemMap = MemoryMappedFile.CreateFromFile(Path.Combine(_BackupFileDir, "logbuffer_man.dat"), FileMode.OpenOrCreate, ManageMapName, ManageMapSize);
        _DataMemMap = MemoryMappedFile.CreateFromFile(Path.Combine(_BackupFileDir, "logbuffer.dat"), FileMode.OpenOrCreate, MapName, MapSize);

        // バッファクリア
        using (var accessor = _ManageMemMap.CreateViewAccessor())
        {
            accessor.WriteArray(0, man, 0, ManageMapSize);
        }
        using (var accessor = _DataMemMap.CreateViewAccessor())
        {
            accessor.WriteArray(0, buf, 0, MapSize);
        }
        var ear = new EventWaitHandleAccessRule(sid, EventWaitHandleRights.FullControl, AccessControlType.Allow);
        var ews = new EventWaitHandleSecurity();
        ews.AddAccessRule(ear);
        // Manual-reset, so it stays set until the background loop resets it after a push; writers
        // test it with WaitOne(0) before setting it.
        _LogSignalEvent = new EventWaitHandle(false, EventResetMode.ManualReset, _LogSignalEventName);
        try { _LogSignalEvent.SetAccessControl(ews); } catch (PlatformNotSupportedException) { } // Mono では ACL を設定できない
        
        // Runs the push loop on a dedicated long-running thread; with CancellationToken.None the
        // loop never ends.
        Task.Factory.StartNew(
            () => _LoggingThread(CancellationToken.None),
            CancellationToken.None,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default
        );
        
        void __CreateBackupFile(string filePath, int size)
        {
            using (var fs = new FileStream(
                filePath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None))
            {
                // Creates the file at full map size, filled with zeros.
                fs.SetLength(size);
                fs.Write(new byte[size]);
            }
           
            try {
            var fi = new FileInfo(filePath);
            var sid = WindowsIdentity.GetCurrent().User; // 自分のアカウントだけ (ほかのアカウントにログを読み書きさせない)
            var ac = fi.GetAccessControl();
            ac.AddAccessRule(new FileSystemAccessRule(
            sid,
            FileSystemRights.FullControl,
            AccessControlType.Allow));
            fi.SetAccessControl(ac);
            } catch (Exception e) when (e is PlatformNotSupportedException || e is NotImplementedException) { } // Mono では ACL を設定できない
        }
    }

    public void InitClient(int flushSize = (int)_LogFlushLimit)
    {
        // Creates and zeroes nothing: it attaches to the server's current buffer and sets only
        // this process's flush threshold.
        _FlushSize = flushSize;
        var r = MemoryMappedFile.OpenExisting(ManageMapName);
        if (r == null) { return; }
        _ManageMemMap = r;
        r = MemoryMappedFile.OpenExisting(MapName);
        if (r == null) { return; }
        _DataMemMap = r;
        _GlobalMutex = Mutex.OpenExisting(_GlobalMutexName);
        _LogSignalEvent = EventWaitHandle.OpenExisting(_LogSignalEventName);
    }

    // オフセットは8バイト境界から始めているのでアンマネージメモリの読み書きはアライン化した8バイトで行う

    /// <summary>
    /// バックグラウンドでシグナルを待ち、Signal時にBigQueryへ送信する。
    /// </summary>
    private async Task _LoggingThread(CancellationToken ct)
    {
        // Only InitServer starts this loop, and only after the mutex and event exist.
        if (_GlobalMutex == null || _LogSignalEvent == null)
        {
            return;
        }
        var handles = new[] { _LogSignalEvent, ct.WaitHandle };

        while (true)
        {
            // Index 0 is the flush signal and index 1 the cancellation handle.
            int idx = WaitHandle.WaitAny(handles, -1);
            if (idx == 1)
                break;

            if (idx == 0)
            {
                _PushToBigQuery();
                // Reset comes after the push, so a Set made while pushing is cleared here as well.
                _LogSignalEvent.Reset();
            }
        }
    }

    /// <summary>
    /// ログエントリをBigQueryにPush送信し、全削除する
    /// </summary>
    private void _PushToBigQuery()
    {
        if (_GlobalMutex == null)
        {
            return;
        }
        var logsPushed = new List<string>();
        _GlobalMutex.WaitOne();
        try
        {
            var mi = new ManageInfo();
            using (var managementAccessor = _ManageMemMap.CreateViewAccessor())
            {
                managementAccessor.Read(0, out mi.Current);
                managementAccessor.Read(8, out mi.RecordedLogOffset);
                managementAccessor.Read(16, out mi.Unrecorded);

                using (var dataAccessor = _DataMemMap.CreateViewAccessor())
                {
                    long sum = 0;//bulkのサイズ合計
                    // Reading starts at the oldest unsent entry and follows each entry's Next.
                    var offsetToRead = mi.RecordedLogOffset;
                    var cleared = false;
                    // Runs at least once and stops once the batch reaches the flush size; with the
                    // default 122,880 and 4,096-byte entries it reads exactly 30 entries.
                    do
                    {
                        var le = new LogEntry();
                        var localOffsetToRead = offsetToRead & (long)_Mask;

                        // Next, Length, Dataを読む
                        dataAccessor.Read(localOffsetToRead, out le.Next);
                        dataAccessor.Read(localOffsetToRead + 8L, out le.Length);
                        // Length 0 or the -1 marker means every unsent entry has been read, so
                        // both maps are zeroed back to the empty state and the write tail returns
                        // to offset 0.
                        if (le.Length <= 0)
                        {
                            var z = new byte[MapSize];
                            managementAccessor.WriteArray(0, z, 0, ManageMapSize);
                            dataAccessor.WriteArray(0, z, 0, MapSize);
                            cleared = true;
                            break;
                        }
                        sum += le.Length;
                        mi.Unrecorded -= le.Length;
                        // Length includes the 16-byte header; TrimEnd drops the zero padding the
                        // writer added.
                        le.Data = new byte[le.Length - 16];
                        dataAccessor.ReadArray(localOffsetToRead + 16L, le.Data, 0, (int)le.Length - 16);
                        var str = Encoding.UTF8.GetString(le.Data).TrimEnd('\0');
                        logsPushed.Add(str);
                        offsetToRead = le.Next;
                    } while (sum < _FlushSize);
                    // When the batch stops before the end, only the read position and unsent count
                    // are stored; the write tail is left alone.
                    if (!cleared)
                    {
                        managementAccessor.Write(8, offsetToRead);
                        managementAccessor.Write(16, mi.Unrecorded);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // On a read error the collected entries are not sent and the stored positions are not
            // updated.
            Common.SdLog.Err("[MemMappedLogger] failed to read the log buffer\r\n" + ex);
            return;
        }
        finally
        {
            _GlobalMutex.ReleaseMutex();
        }
        // 送信はミューテックスの外で (通信の待ちで WriteLog を止めない)。送れなければバッファに書き戻して次のフラッシュで送る
        if (logsPushed.Count > 0 && !BigQueryHelper.InsertDevelopLog(logsPushed))
        {
            // Written back through _WriteLogInternal, so entries keep their tick prefix,
            // InsertDevelopLog still recovers the original timestamps, and no new signal is
            // raised.
            logsPushed.ForEach(log => _WriteLogInternal(log));
        }
    }
    public void WriteLog(string message)
    {
        // This prefix is what InsertDevelopLog parses back into the row timestamp.
        message = ($"{DateTime.UtcNow.Ticks}|" + message);
        var unrecordedBytes = _WriteLogInternal(message);
        // -1 means the logger is not initialized or the buffer was just reset; no flush is
        // signaled then.
        if (unrecordedBytes < 0)
            return;

        if (unrecordedBytes >= _FlushSize)
        {
            if(_LogSignalEvent == null)
            {
                return;
            }
            // Sets the event only when it is not already set.
            if (!_LogSignalEvent.WaitOne(0))
            {
                _LogSignalEvent.Set();
            }
        }
    }
    
    private long _WriteLogInternal(string message)
    {
        // True when a 16-byte entry header still fits between the masked offset and the map end.
        bool __IsValidNextOffset(long offset)
        {
            if ((offset & (long)_Mask) + 16 > MapSize) { return false; }
            return true;
        }

        // Null until InitServer or InitClient has run.
        if (_GlobalMutex == null)
        {
            return -1;
        }
        _GlobalMutex.WaitOne();
        try
        {
            var mi = new ManageInfo();
            using (var managementAccessor = _ManageMemMap.CreateViewAccessor())
            {
                managementAccessor.Read(0, out mi.Current);
                managementAccessor.Read(8, out mi.RecordedLogOffset);
                managementAccessor.Read(16, out mi.Unrecorded);

                using (var dataAccessor = _DataMemMap.CreateViewAccessor())
                {
                    var msgBytes = Encoding.UTF8.GetBytes(message);
                    // For example, a 30-byte message pads to 32, which makes a 48-byte entry with
                    // its header.
                    int bytesNeeded = PadTo8(msgBytes.Length);
                    long newLength = bytesNeeded + 16L;
                    var le = new LogEntry();
                    // Current is the tail entry; its Next and Length decide where the new entry
                    // goes.
                    var localOffsetWrite = (mi.Current & (long)_Mask);

                    dataAccessor.Read(localOffsetWrite, out le.Next);
                    dataAccessor.Read(localOffsetWrite + 8L, out le.Length);
                    // Non-empty buffer: the new entry goes at the tail's Next.
                    if (le.Length > 0)
                    {
                        var nextOffset = le.Next & (long)_Mask;
                        // If the entry would cross the map end, the gap up to the next MapSize
                        // multiple is skipped and the entry is written at local offset 0; for
                        // example, Next at local MapSize-32 with a 48-byte entry advances Next by
                        // 32.
                        if (nextOffset + newLength > MapSize)
                        {
                            // Keeps the read position on the entry that is being moved to offset
                            // 0.
                            if (le.Next == mi.RecordedLogOffset)
                            {
                                // 未記録位置を更新
                                mi.RecordedLogOffset = le.Next + (MapSize - nextOffset);
                            }
                            // The tail's Next is advanced past the gap and rewritten so the chain
                            // links across it.
                            le.Next = le.Next + (MapSize - nextOffset);
                            // write tail
                            dataAccessor.Write(localOffsetWrite, le.Next);

                            // move tail
                            mi.Current = le.Next;
                            // write
                            le.Next += newLength;
                            le.Length = newLength;
                            nextOffset = 0;
                            dataAccessor.Write(nextOffset, le.Next);
                            dataAccessor.Write(nextOffset + 8L, le.Length);

                            // Zero-fills the padded area before copying the text, so bytes from
                            // older entries do not remain in the padding.
                            dataAccessor.WriteArray(nextOffset + 16L, new byte[bytesNeeded], 0, bytesNeeded);
                            dataAccessor.WriteArray(nextOffset + 16L, msgBytes, 0, msgBytes.Length);

                            mi.Unrecorded += newLength;
                        }
                        else
                        {
                            // move tail
                            mi.Current = le.Next;
                            // Checks whether the following entry's header would still fit before
                            // the map end.
                            if (!__IsValidNextOffset(le.Next + newLength))
                            {
                                le.Next += (MapSize - le.Next);
                            }
                            else
                            {
                                le.Next += newLength;
                            }
                            le.Length = newLength;
                            dataAccessor.Write(nextOffset, le.Next);
                            dataAccessor.Write(nextOffset + 8L, le.Length);

                            dataAccessor.WriteArray(nextOffset + 16L, new byte[bytesNeeded], 0, bytesNeeded);
                            dataAccessor.WriteArray(nextOffset + 16L, msgBytes, 0, msgBytes.Length);

                            mi.Unrecorded += newLength;
                        }
                        var tmpOffWr = (le.Next & (long)_Mask);
                        // Marks the slot after the new entry with Next and Length of -1, which the
                        // reader treats as the end of unsent data.
                        dataAccessor.Write(tmpOffWr, -1L);
                        dataAccessor.Write(tmpOffWr + 8, -1L);
                    }
                    else if (le.Length == 0)
                    {
                        // Empty buffer after InitServer or a full drain: the first entry goes at
                        // the tail position, and the zeros after it also stop the reader.
                        le.Next = newLength;
                        le.Length = newLength;

                        dataAccessor.Write(localOffsetWrite, le.Next);
                        dataAccessor.Write(localOffsetWrite + 8L, le.Length);
                        dataAccessor.WriteArray(localOffsetWrite + 16L, new byte[bytesNeeded], 0, bytesNeeded);
                        dataAccessor.WriteArray(localOffsetWrite + 16L, msgBytes, 0, msgBytes.Length);

                        mi.Unrecorded += newLength;
                    }
                    else
                    {
                        // reset
                        var r = new byte[MapSize];
                        managementAccessor.WriteArray(0, r, 0, ManageMapSize);
                        dataAccessor.WriteArray(0, r, 0, MapSize);
                        return -1;
                    }
                    // ManageMemMap 書き込み
                    managementAccessor.Write(0, mi.Current);
                    // RecordedLogOffset is written back too, because the wrap branch may have
                    // moved it.
                    managementAccessor.Write(8, mi.RecordedLogOffset);
                    managementAccessor.Write(16, mi.Unrecorded);

                    // 未記録の総バイト数を返す
                    return mi.Unrecorded;
                }
            }
        }
        finally
        {
            _GlobalMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// 手動でFlush要求する場合に外部から呼ぶ。
    /// </summary>
    public void FlushLogs()
    {
        // Same signal as a size-triggered flush, so a push happens even below the flush size; with
        // nothing unsent the reader meets Length 0 and only resets the buffer.
        if(_LogSignalEvent == null)
        {
            return;
        }
        if (!_LogSignalEvent.WaitOne(0))
        {
            _LogSignalEvent.Set();
        }
    }
}
