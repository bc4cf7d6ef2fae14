using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Tordatia.DocumentConverter.Installer.CustomActions.HelperClasses
{
    /// <summary>
    /// Local Security Authority policy of this machine: account rights and SIDs (advapi32.dll).
    /// </summary>
    public sealed class LsaWrapper : IDisposable
    {
        #region Native
        /// <summary>
        /// LsaAddAccountRights needs POLICY_LOOKUP_NAMES, and also POLICY_CREATE_ACCOUNT when the
        /// account has no LSA account object yet.
        /// </summary>
        private const int POLICY_CREATE_ACCOUNT = 0x00000010;
        private const int POLICY_LOOKUP_NAMES = 0x00000800;

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            /// <summary>
            /// Both lengths are in bytes, not characters. Length excludes the terminating null and
            /// MaximumLength includes it.
            /// </summary>
            public ushort Length;
            public ushort MaximumLength;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public int Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaOpenPolicy(IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes, int desiredAccess, out IntPtr policyHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaAddAccountRights(IntPtr policyHandle, byte[] accountSid, LSA_UNICODE_STRING[] userRights, int countOfRights);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr policyHandle);

        [DllImport("advapi32.dll")]
        private static extern int LsaNtStatusToWinError(uint status);
        #endregion

        private IntPtr policyHandle;

        /// <summary>
        /// Opens the local machine's policy.
        /// </summary>
        public LsaWrapper()
        {
            LSA_OBJECT_ATTRIBUTES attributes = new LSA_OBJECT_ATTRIBUTES();
            // Only Length is set; LsaOpenPolicy expects the remaining fields to stay zero.
            attributes.Length = Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES));
            // A null system name means this machine. The constructor throws on failure, so an
            // instance always holds an open handle.
            CheckStatus(LsaOpenPolicy(IntPtr.Zero, ref attributes, POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, out policyHandle));
        }

        /// <summary>
        /// Grants the account a right or privilege, e.g. "SeServiceLogonRight".
        /// </summary>
        public void AddPrivileges(string account, string privilege)
        {
            LSA_UNICODE_STRING[] rights = new LSA_UNICODE_STRING[1];
            rights[0].Buffer = privilege;
            // For "SeServiceLogonRight" (19 characters), Length is 38 and MaximumLength is 40.
            // Both are ushort, so privilege must stay under 32767 characters.
            rights[0].Length = (ushort)(privilege.Length * UnicodeEncoding.CharSize);
            rights[0].MaximumLength = (ushort)((privilege.Length + 1) * UnicodeEncoding.CharSize);
            // If the account is unknown, the SID lookup throws before the policy is touched.
            CheckStatus(LsaAddAccountRights(policyHandle, LookupSid(account), rights, 1));
        }

        /// <summary>
        /// Returns the account's SID in string form ("S-1-5-21-…").
        /// </summary>
        public string GetSid(string account)
        {
            return new NTAccount(account).Translate(typeof(SecurityIdentifier)).Value;
        }

        /// <summary>
        /// Closes the policy handle.
        /// </summary>
        public void Dispose()
        {
            // Zeroing the handle makes a second Dispose a no-op.
            if (policyHandle != IntPtr.Zero)
            {
                LsaClose(policyHandle);
                policyHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// LsaAddAccountRights takes the SID in binary form, not as a string.
        /// </summary>
        private static byte[] LookupSid(string account)
        {
            SecurityIdentifier sid = (SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier));
            byte[] binary = new byte[sid.BinaryLength];
            sid.GetBinaryForm(binary, 0);
            return binary;
        }

        private static void CheckStatus(uint status)
        {
            // 0 is STATUS_SUCCESS. Other NTSTATUS codes are mapped to Win32 codes so that
            // Win32Exception carries a system message.
            if (status != 0)
            {
                throw new Win32Exception(LsaNtStatusToWinError(status));
            }
        }
    }
}
