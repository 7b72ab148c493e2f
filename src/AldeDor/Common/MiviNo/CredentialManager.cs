/*
 * Stores and reads string secrets in the Windows Credential Manager as generic credentials, by
 * calling advapi32 through P/Invoke. Each value is encoded as UTF-16 into an unmanaged blob and
 * written with CredWrite under a target name made from a fixed prefix plus the caller's keys.
 * CredRead reads it back, and its buffer must then be released with CredFree. Two key schemes
 * exist side by side. GetPwd/SetPwd, and GetUserId/SetUserId without an app, use one prefix
 * followed by the user id. The app-scoped accessors all go through _GetFromCredential and
 * _SetToCredential, which use a different prefix and append the app, "-" and a kind.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Common
{
    public static class CredentialManager
    {

        /// <summary>
        /// These are the values for the Persist field; the writes here only use LOCAL_MACHINE.
        /// </summary>
        private enum CRED_PERSIST : uint
        {
            SESSION = 1,
            LOCAL_MACHINE = 2,
            ENTERPRISE = 3
        }

        private enum CRED_TYPE : uint
        {
            GENERIC = 1,
        }

        /// <summary>
        /// Managed mirror of the native credential record. Fields are marshalled in declaration
        /// order, so their order and types must keep matching the native layout, or CredRead and
        /// CredWrite will misread it. CharSet.Unicode makes the strings cross as UTF-16 pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CREDENTIAL
        {
            public uint Flags;
            public uint Type;
            public string TargetName;
            public string Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] UInt32 flags);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredRead(string target, CRED_TYPE type, int reservedFlag, out IntPtr credentialPtr);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern void CredFree([In] IntPtr buffer);

        
        /// <summary>
        /// Returns the secret stored for userId, or null when no credential exists or its blob is
        /// empty. The target is the prefix plus userId alone, with no app or kind suffix.
        /// </summary>
        public static string? GetPwd(string userId)
        {
            const string KEY = "SymerenAIClientManager:";
            string target = KEY + userId;
            IntPtr credPtr;

            // On success credPtr points at a buffer allocated by CredRead. The finally block
            // releases it even if marshalling throws.
            bool exists = CredRead(target, CRED_TYPE.GENERIC, 0, out credPtr);
            if (exists)
            {
                try
                {
                    CREDENTIAL cred = Marshal.PtrToStructure<CREDENTIAL>(credPtr);
                    if (cred.CredentialBlobSize > 0)
                    {
                        // The blob size is in bytes and each UTF-16 char takes two, so a 6-byte
                        // blob yields 3 chars.
                        return Marshal.PtrToStringUni(cred.CredentialBlob, (int)cred.CredentialBlobSize / 2);
                    }
                }
                finally
                {
                    CredFree(credPtr);
                }
            }
            return null;
        }

        /// <summary>
        /// Saves password under the target built from userId. An empty or null argument returns
        /// without writing anything, and a failed CredWrite throws instead of returning false.
        /// </summary>
        public static void SetPwd(string userId, string password)
        {
            if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(password))
            {
                return;
            }
            const string KEY = "SymerenAIClientManager:";
            byte[] byteArray = Encoding.Unicode.GetBytes(password);
            // CredWrite needs the bytes in unmanaged memory, so they are copied into a buffer
            // owned by this method, which must free it after the call.
            IntPtr unmanagedPointer = Marshal.AllocCoTaskMem(byteArray.Length);
            Marshal.Copy(byteArray, 0, unmanagedPointer, byteArray.Length);

            var cred = new CREDENTIAL
            {
                Type = (uint)CRED_TYPE.GENERIC,
                TargetName = KEY+userId,
                CredentialBlobSize = (uint)byteArray.Length,
                CredentialBlob = unmanagedPointer,
                Persist = (uint)CRED_PERSIST.LOCAL_MACHINE, // Username & passwordは、CRED_PERSIST_LOCAL_MACHINEにすることでPC再起動後も有効
                AttributeCount = 0,
                UserName = userId
            };

            bool success = CredWrite(ref cred, 0);
            // The error code is captured straight after CredWrite, before the free runs, so the
            // exception reports the write's own failure.
            int lastError = Marshal.GetLastWin32Error();
            // メモリを解放 (失敗しても)
            Marshal.FreeCoTaskMem(unmanagedPointer);
            if (!success)
            {
                throw new Exception($"Failed to save credential. Error code: {lastError}");
            }
        }

        /// <summary>
        /// The current user id is kept as the secret of the fixed "system" entry, so this method
        /// and SetUserId(string) share that one slot through GetPwd/SetPwd.
        /// </summary>
        public static string? GetUserId()
        {
            return GetPwd("system");
        }
        public static void SetUserId(string userId)
        {
            if (string.IsNullOrEmpty(userId))
            {
                return;
            }
            SetPwd("system", userId);
        }

        public static string? GetPassword(string app)
        {
            return _GetFromCredential(app, "pwd");
        }

        public static bool SetPassword(string app, string pass)
        {
            return _SetToCredential(app, "pwd", pass);
        }

        public static string? GetUserId(string app)
        {
            return _GetFromCredential(app, "uid");
        }

        /// <summary>
        /// The success flag from _SetToCredential is dropped here, unlike in SetPassword.
        /// </summary>
        public static void SetUserId(string app, string uid)
        {
            _SetToCredential(app, "uid", uid);
        }

        /// <summary>
        /// Never returns null. A missing entry, or one written as empty, reads back as an empty
        /// string, because empty values are stored with a zero-size blob.
        /// </summary>
        public static string? GetAppLifeStatus(string app)
        {
            string? stat =  _GetFromCredential(app, "appstat");
            if (string.IsNullOrEmpty(stat))
            {
                stat = string.Empty;
            }
            return stat;
        }
        public static void SetAppLifeStatus(string app, string status)
        {
            if (string.IsNullOrEmpty(status))
            {
                status = string.Empty;
            }
            _SetToCredential(app, "appstat", status);
        }

        public static bool SetRaw(string app, string kind, string value)
        {
            return _SetToCredential(app, kind, value);
        }
        public static string? GetRaw(string app, string kind)
        {
            return _GetFromCredential(app, kind);
        }

        /// <summary>
        /// Reads the value for app and kind under the target prefix + app + "-" + kind; for app "x"
        /// and kind "pwd" that is the prefix followed by "x-pwd". Returns null when the entry is
        /// absent or empty, using the same read-and-free pattern as GetPwd.
        /// </summary>
        public static string? _GetFromCredential(string app, string kind)
        {
            const string KEY = "SymerenAIClientManagerV8:";
            string target = KEY + app+"-"+kind;
            IntPtr credPtr;

            bool exists = CredRead(target, CRED_TYPE.GENERIC, 0, out credPtr);
            if (exists)
            {
                try
                {
                    CREDENTIAL cred = Marshal.PtrToStructure<CREDENTIAL>(credPtr);
                    if (cred.CredentialBlobSize > 0)
                    {
                        return Marshal.PtrToStringUni(cred.CredentialBlob, (int)cred.CredentialBlobSize / 2);
                    }
                }
                finally
                {
                    CredFree(credPtr);
                }
            }
            return null;
        }

        /// <summary>
        /// Writes value for app and kind and reports the outcome as a bool. An empty app or kind
        /// returns false. Any exception is logged and turned into false, including the one thrown
        /// below for a failed CredWrite and the one Encoding raises for a null value.
        /// </summary>
        public static bool _SetToCredential(string app, string kind, string value)
        {
            if (string.IsNullOrEmpty(app) || string.IsNullOrEmpty(kind))
            {
                return false;
            }
            const string KEY = "SymerenAIClientManagerV8:";
            try
            {
                // An empty value gives a zero-length blob, which _GetFromCredential later reads
                // back as null.
                byte[] byteArray = Encoding.Unicode.GetBytes(value);
                IntPtr unmanagedPointer = Marshal.AllocCoTaskMem(byteArray.Length);
                Marshal.Copy(byteArray, 0, unmanagedPointer, byteArray.Length);

                var cred = new CREDENTIAL
                {
                    Type = (uint)CRED_TYPE.GENERIC,
                    TargetName = KEY + app + "-" + kind,
                    CredentialBlobSize = (uint)byteArray.Length,
                    CredentialBlob = unmanagedPointer,
                    Persist = (uint)CRED_PERSIST.LOCAL_MACHINE, // Username & passwordは、CRED_PERSIST_LOCAL_MACHINEにすることでPC再起動後も有効
                    AttributeCount = 0,
                    UserName = app
                };

                bool success = CredWrite(ref cred, 0);
                int lastError = Marshal.GetLastWin32Error();
                // メモリを解放 (失敗しても)
                Marshal.FreeCoTaskMem(unmanagedPointer);
                if (!success)
                {
                    throw new Exception($"Failed to save credential. Error code: {lastError}");
                }
                return true;
            }
            catch (Exception ex)
            {
                SdLog.Err("[credential manager] failed to save", ex);
                return false;
            }
        }
    }
}
