using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Tordatia.Utilities
{
    /// <summary>
    /// What the registry says about the Microsoft Office installed on this machine.
    /// </summary>
    public static class MSOfficeInfo
    {
        /// <summary>Office keys of 64-bit and 32-bit installs.</summary>
        private static readonly string[] OfficeKeys = { @"SOFTWARE\Microsoft\Office", @"SOFTWARE\WOW6432Node\Microsoft\Office" };

        /// <summary>Office 2010 (14.0), 2013 (15.0), 2016 and newer (16.0).</summary>
        private static readonly string[] SupportedVersions = { "14.0", "15.0", "16.0" };

        /// <summary>
        /// True when a version of Office is installed (Office\&lt;version&gt;\Common\InstallRoot has a Path).
        /// </summary>
        public static bool CheckIfMSOfficeInstalled()
        {
            return GetInstalledVersions().Count > 0;
        }

        /// <summary>
        /// True when an installed version of Office is one the converter supports.
        /// </summary>
        public static bool CheckIfMSOfficeSupported()
        {
            foreach (string version in GetInstalledVersions())
            {
                if (Array.IndexOf(SupportedVersions, version) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the user (by SID) has run an installed version of Office once, so that Office's
        /// first-run questions are answered (HKEY_USERS\&lt;sid&gt;\…\Common\General ShownFirstRunOptin = 1).
        /// </summary>
        public static bool CheckIfMSOfficeIsRunOnce(string sid)
        {
            foreach (string version in GetInstalledVersions())
            {
                using (RegistryKey key = Registry.Users.OpenSubKey(string.Format(@"{0}\Software\Microsoft\Office\{1}\Common\General", sid, version)))
                {
                    if (key != null && Convert.ToInt32(key.GetValue("ShownFirstRunOptin", 0)) == 1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static List<string> GetInstalledVersions()
        {
            List<string> versions = new List<string>();
            foreach (string officeKey in OfficeKeys)
            {
                using (RegistryKey office = Registry.LocalMachine.OpenSubKey(officeKey))
                {
                    if (office == null)
                    {
                        continue;
                    }
                    foreach (string version in office.GetSubKeyNames())
                    {
                        using (RegistryKey installRoot = office.OpenSubKey(version + @"\Common\InstallRoot"))
                        {
                            if (installRoot != null && !String.IsNullOrEmpty(installRoot.GetValue("Path") as string) && !versions.Contains(version))
                            {
                                versions.Add(version);
                            }
                        }
                    }
                }
            }
            return versions;
        }
    }
}
