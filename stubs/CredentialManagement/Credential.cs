// Stand-in for the CredentialManagement package (not served by any registry): the Credential
// class over the Windows Credential Manager functions of advapi32 (CredWriteW, CredReadW,
// CredDeleteW, CredFree), with the members the service uses. Credentials are generic ones and the
// password is kept as the credential blob in UTF-16.
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace CredentialManagement
{
    /// <summary>
    /// Only LocalComputer is defined here, whereas the CredentialManagement package's
    /// PersistanceType also offers Session and Enterprise; whatever value the property holds is
    /// still cast and passed to CredWrite as Persist.
    /// </summary>
    public enum PersistanceType : uint
    {
        LocalComputer = 2
    }

    public class Credential : IDisposable
    {
        private const uint CRED_TYPE_GENERIC = 1;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CREDENTIAL
        {
            public uint Flags;
            public uint Type;
            public string TargetName;
            public string Comment;
            public FILETIME LastWritten;
            public uint CredentialBlobSize;
            public IntPtr CredentialBlob;
            public uint Persist;
            public uint AttributeCount;
            public IntPtr Attributes;
            public string TargetAlias;
            public string UserName;
        }

        [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

        [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredDelete(string target, uint type, uint flags);

        [DllImport("advapi32.dll", EntryPoint = "CredFree")]
        private static extern void CredFree(IntPtr buffer);

        public string Target { get; set; }
        public string Password { get; set; }
        public PersistanceType PersistanceType { get; set; }

        public bool Save()
        {
            byte[] blob = System.Text.Encoding.Unicode.GetBytes(Password ?? "");
            IntPtr blobPointer = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
            try
            {
                Marshal.Copy(blob, 0, blobPointer, blob.Length);
                // UserName is always the current Windows user name, because this stub has no
                // Username property of its own, unlike the package's Credential, which stores the
                // Username it was given.
                CREDENTIAL credential = new CREDENTIAL
                {
                    Type = CRED_TYPE_GENERIC,
                    TargetName = Target,
                    CredentialBlobSize = (uint)blob.Length,
                    CredentialBlob = blobPointer,
                    Persist = (uint)PersistanceType,
                    UserName = Environment.UserName
                };
                return CredWrite(ref credential, 0);
            }
            finally
            {
                Marshal.FreeHGlobal(blobPointer);
            }
        }

        /// <summary>
        /// Reads the stored password into Password; false when the credential does not exist.
        /// </summary>
        public bool Load()
        {
            if (!CredRead(Target, CRED_TYPE_GENERIC, 0, out IntPtr pointer))
            {
                return false;
            }
            try
            {
                CREDENTIAL credential = Marshal.PtrToStructure<CREDENTIAL>(pointer);
                Password = credential.CredentialBlobSize == 0 ? "" : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
                return true;
            }
            finally
            {
                CredFree(pointer);
            }
        }

        public bool Exists()
        {
            if (!CredRead(Target, CRED_TYPE_GENERIC, 0, out IntPtr pointer))
            {
                return false;
            }
            CredFree(pointer);
            return true;
        }

        public bool Delete()
        {
            return CredDelete(Target, CRED_TYPE_GENERIC, 0);
        }

        public void Dispose()
        {
            Password = null;
        }
    }
}
