using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Tordatia.Printing
{
    /// <summary>
    /// Installs and removes the postscript printer through the Windows print spooler (winspool.drv).
    /// The printer prints to a local port that is a file path.
    /// </summary>
    public static class PrinterManager
    {
        #region Native
        /// <summary>Model name that ghostpdf.inf gives the driver.</summary>
        private const string DRIVER_NAME = "Ghostscript PDF";
        private const string XCV_LOCAL_PORT = ",XcvMonitor Local Port";
        private const uint PRINTER_ENUM_LOCAL = 0x00000002;
        private const uint PRINTER_ENUM_CONNECTIONS = 0x00000004;
        private const int SERVER_ACCESS_ADMINISTER = 0x00000001;
        private const int PRINTER_ALL_ACCESS = 0x000F000C;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const uint PRINTER_ATTRIBUTE_LOCAL = 0x00000040;
        private const uint UPDP_SILENT_UPLOAD = 0x00000001;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PRINTER_INFO_2
        {
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PRINTER_DEFAULTS
        {
            public IntPtr pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPrinters(uint flags, string name, uint level, IntPtr printerEnum, uint cbBuf, out uint cbNeeded, out uint returned);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr printer, ref PRINTER_DEFAULTS defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool XcvData(IntPtr xcv, string dataName, byte[] inputData, uint cbInputData, IntPtr outputData, uint cbOutputData, out uint cbOutputNeeded, out uint status);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
        private static extern int UploadPrinterDriverPackage(string server, string infPath, string environment, uint flags, IntPtr hwnd, StringBuilder destInfPath, ref uint cchDestInfPath);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
        private static extern int InstallPrinterDriverFromPackage(string server, string infPath, string driverName, string environment, uint flags);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr AddPrinter(string server, uint level, ref PRINTER_INFO_2 printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool DeletePrinter(IntPtr printer);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDefaultPrinterW(string printerName);
        #endregion

        /// <summary>
        /// Waits up to a minute for the spooler to list the printers; false when it does not.
        /// </summary>
        public static bool WaitForPrintersToBeLoaded()
        {
            for (int i = 0; i < 12; i++)
            {
                uint needed, returned;
                if (EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 2, IntPtr.Zero, 0, out needed, out returned)
                    || Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER)
                {
                    return true;
                }
                Thread.Sleep(5000);
            }
            return false;
        }

        /// <summary>
        /// True when a printer prints to the given port (the postscript output file).
        /// </summary>
        public static bool PrinterInstalled(string portPath)
        {
            uint needed, returned;
            EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 2, IntPtr.Zero, 0, out needed, out returned);
            IntPtr buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!EnumPrinters(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 2, buffer, needed, out needed, out returned))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                int size = Marshal.SizeOf(typeof(PRINTER_INFO_2));
                for (int i = 0; i < returned; i++)
                {
                    PRINTER_INFO_2 printer = (PRINTER_INFO_2)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * size), typeof(PRINTER_INFO_2));
                    if (string.Equals(printer.pPortName, portPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Adds the file port, trusts the driver's signing certificate, installs the driver from the INF
        /// and adds the printer on that port.
        /// </summary>
        public static void InstallPostscriptPrinter(string name, string outputPath, string infPath, string certPath)
        {
            AddLocalPort(outputPath);

            X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(new X509Certificate2(certPath));
            store.Close();

            StringBuilder storedInfPath = new StringBuilder(260);
            uint length = (uint)storedInfPath.Capacity;
            Marshal.ThrowExceptionForHR(UploadPrinterDriverPackage(null, infPath, null, UPDP_SILENT_UPLOAD, IntPtr.Zero, storedInfPath, ref length));
            Marshal.ThrowExceptionForHR(InstallPrinterDriverFromPackage(null, storedInfPath.ToString(), DRIVER_NAME, null, 0));

            PRINTER_INFO_2 printer = new PRINTER_INFO_2();
            printer.pPrinterName = name;
            printer.pPortName = outputPath;
            printer.pDriverName = DRIVER_NAME;
            printer.pPrintProcessor = "WinPrint";
            printer.pDatatype = "RAW";
            printer.Attributes = PRINTER_ATTRIBUTE_LOCAL;
            IntPtr handle = AddPrinter(null, 2, ref printer);
            if (handle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            ClosePrinter(handle);
        }

        /// <summary>
        /// Makes the printer the default printer.
        /// </summary>
        public static void SetDefaultPrinter(string name)
        {
            if (!SetDefaultPrinterW(name))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Deletes the printer.
        /// </summary>
        public static void DeletePostscriptPrinter(string name)
        {
            IntPtr handle = Open(name, PRINTER_ALL_ACCESS);
            try
            {
                if (!DeletePrinter(handle))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                ClosePrinter(handle);
            }
        }

        private static void AddLocalPort(string portName)
        {
            IntPtr xcv = Open(XCV_LOCAL_PORT, SERVER_ACCESS_ADMINISTER);
            try
            {
                byte[] input = Encoding.Unicode.GetBytes(portName + "\0");
                uint needed, status;
                if (!XcvData(xcv, "AddPort", input, (uint)input.Length, IntPtr.Zero, 0, out needed, out status))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // ERROR_ALREADY_EXISTS: the port is there from an earlier install
                if (status != 0 && status != 183)
                {
                    throw new Win32Exception((int)status);
                }
            }
            finally
            {
                ClosePrinter(xcv);
            }
        }

        private static IntPtr Open(string name, int access)
        {
            PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS();
            defaults.DesiredAccess = access;
            IntPtr handle;
            if (!OpenPrinter(name, out handle, ref defaults))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return handle;
        }
    }
}
