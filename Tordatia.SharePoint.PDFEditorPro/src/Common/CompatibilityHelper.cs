using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Tordatia.SharePoint.Common
{
    /// <summary>
    /// Paths and version facts that differ between SharePoint versions.
    /// </summary>
    public static class CompatibilityHelper
    {
        /// <summary>
        /// Major version of the farm's build (15 for SharePoint 2013).
        /// </summary>
        public static int SharePointVersion
        {
            get { return SPFarm.Local.BuildVersion.Major; }
        }

        /// <summary>
        /// Full path of a file or folder below the SharePoint hive.
        /// </summary>
        /// <param name="path">Path relative to the hive</param>
        public static string GetGenericSetupPath(string path)
        {
            return SPUtility.GetGenericSetupPath(path);
        }

        /// <summary>
        /// URL of a file below the layouts folder of the farm's SharePoint version.
        /// </summary>
        /// <param name="path">Path relative to the layouts folder, starting with "/"</param>
        public static string GetGenericLayoutPath(string path)
        {
            return (SharePointVersion >= 15 ? "/_layouts/15" : "/_layouts") + path;
        }
    }
}
