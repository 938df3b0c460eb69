/*
 * Stores string secrets in Windows Credential Manager as generic credentials, one per key, and
 * registers itself as the secure store in both the Windows player and the editor. Set encodes the
 * value as UTF-8 into unmanaged memory and writes it with CredWrite. Get reads it back with
 * CredRead, copies the blob out and frees the native buffer. Delete removes the target. All three
 * methods build the target name the same way from the fixed prefix and the key.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Welrelor.Indoor.Platform;
using UnityEngine;

namespace Welrelor.Indoor.Platform.Windows
{
    /// <summary>
    /// Windows Credential Manager via advapi32 — the generic-credential store
    /// on Windows.
    /// </summary>
    public sealed class WindowsCredentialStore : ISecureStore
    {
        /// <summary>
        /// Win32 generic credential type, used for every read, write and delete here.
        /// </summary>
        const int CredTypeGeneric = 1;
        /// <summary>
        /// Win32 local-machine persistence, so the credential outlives the current logon session.
        /// </summary>
        const int PersistLocalMachine = 2;
        /// <summary>
        /// Every key is stored under this prefix, so "token" becomes the target "Welrelor
        /// Indoor/token".
        /// </summary>
        const string Prefix = "Welrelor Indoor/";

        /// <summary>
        /// Field order and types mirror the Win32 credential layout so the marshaller can read and
        /// write it directly. LastWritten fills the 64-bit file-time slot.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Credential
        {
            public int Flags;
            public int Type;
            public string TargetName;
            public string Comment;
            public long LastWritten;
            public int CredentialBlobSize;
            public IntPtr CredentialBlob;
            public int Persist;
            public int AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CredWrite(ref Credential credential, int flags);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CredDelete(string target, int type, int flags);

        [DllImport("advapi32.dll")]
        static extern void CredFree(IntPtr buffer);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            if (Application.platform != RuntimePlatform.WindowsPlayer &&
                Application.platform != RuntimePlatform.WindowsEditor) return;
            PlatformServices.SecureStore = new WindowsCredentialStore();
        }

        public string Get(string key)
        {
            // Any CredRead failure, including a key that was never stored, returns null.
            if (!CredRead(Prefix + key, CredTypeGeneric, 0, out var ptr)) return null;
            // The finally frees the buffer CredRead allocated on every path, including the early
            // null return.
            try
            {
                var cred = Marshal.PtrToStructure<Credential>(ptr);
                // An empty blob reads as null, so a value saved as "" or null comes back as null.
                if (cred.CredentialBlobSize == 0 || cred.CredentialBlob == IntPtr.Zero) return null;
                var bytes = new byte[cred.CredentialBlobSize];
                Marshal.Copy(cred.CredentialBlob, bytes, 0, bytes.Length);
                // For example, "abc" was stored as 3 bytes and decodes back to "abc".
                return Encoding.UTF8.GetString(bytes);
            }
            finally { CredFree(ptr); }
        }

        public void Set(string key, string value)
        {
            // A null value is stored as zero bytes.
            var bytes = Encoding.UTF8.GetBytes(value ?? "");
            // The struct carries a pointer, so the bytes are copied to unmanaged memory, which is
            // freed after the write.
            var blob = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, blob, bytes.Length);
                var cred = new Credential
                {
                    Type = CredTypeGeneric,
                    TargetName = Prefix + key,
                    UserName = "Welrelor Indoor",
                    CredentialBlobSize = bytes.Length,
                    CredentialBlob = blob,
                    Persist = PersistLocalMachine
                };
                // Failure is only logged, never thrown. The log names the key and the Win32 error
                // but not the value.
                if (!CredWrite(ref cred, 0))
                    Debug.LogWarning("[credentials] could not save " + key + " (error " + Marshal.GetLastWin32Error() + ")");
            }
            finally { Marshal.FreeHGlobal(blob); }
        }

        /// <summary>
        /// The result is ignored, so deleting a missing key does nothing visible.
        /// </summary>
        public void Delete(string key) => CredDelete(Prefix + key, CredTypeGeneric, 0);
    }
}
