/*
 * Copies the files that match a hive-relative wildcard path into another hive folder, overwriting
 * any existing copies. When the resource's destination is Delete, it instead deletes the
 * same-named files from that folder. If the destination folder does not exist, nothing is copied
 * or deleted.
 */
using System.IO;

namespace Tordatia.SharePoint.Common
{
    internal sealed class FileDeployer
    {
        internal static void DeployFiles(DeploymentResource resource)
        {
            string hivePath = CompatibilityHelper.GetGenericSetupPath(string.Empty);
            string searchPath = Path.Combine(hivePath, resource.HiveSourcePath);
            string[] files = Directory.GetFiles(Path.GetDirectoryName(searchPath), Path.GetFileName(searchPath));
            string destinationFolder = Path.Combine(hivePath, resource.HiveDestinationPath);
            if (Directory.Exists(destinationFolder))
            {
                foreach (string sourceFileName in files)
                {
                    string destFileName = Path.Combine(destinationFolder, Path.GetFileName(sourceFileName));
                    if (resource.Destination == DeploymentResourceDestination.Delete)
                    {
                        File.Delete(destFileName);
                        continue;
                    }
                    File.Copy(sourceFileName, destFileName, true);
                }
            }
        }
    }
}
