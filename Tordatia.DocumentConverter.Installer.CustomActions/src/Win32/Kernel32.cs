using System;
using System.Runtime.InteropServices;

namespace Tordatia.Win32.PInvoke
{
    /// <summary>
    /// Calls into kernel32.dll.
    /// </summary>
    public static class Kernel32
    {
        /// <summary>
        /// Closes an open object handle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);
    }
}
