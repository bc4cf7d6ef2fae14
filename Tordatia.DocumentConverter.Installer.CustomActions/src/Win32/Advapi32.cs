using System;
using System.Runtime.InteropServices;

namespace Tordatia.Win32.PInvoke
{
    /// <summary>
    /// Logon types of LogonUser (winbase.h).
    /// </summary>
    public enum LogonTypes
    {
        Network = 3
    }

    /// <summary>
    /// Logon providers of LogonUser (winbase.h).
    /// </summary>
    public enum LogonProviders
    {
        Default = 0
    }

    /// <summary>
    /// Calls into advapi32.dll.
    /// </summary>
    public static class Advapi32
    {
        /// <summary>
        /// Logs the user on to the local computer; the token must be closed with Kernel32.CloseHandle.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LogonUser(string user, string domain, string password, LogonTypes logonType, LogonProviders logonProvider, ref IntPtr token);
    }
}
