using System.IO;

namespace Tordatia.SharePoint.Common
{
    internal sealed class FileDeployer
    {
        internal static void DeployFiles(DeploymentResource resource)
        {
            string text = CompatibilityHelper.GetGenericSetupPath(string.Empty);
            string searchPath = Path.Combine(text, resource.HiveSourcePath);
            string[] files = Directory.GetFiles(Path.GetDirectoryName(searchPath), Path.GetFileName(searchPath));
            string text2 = Path.Combine(text, resource.HiveDestinationPath);
            if (Directory.Exists(text2))
            {
                string[] array = files;
                foreach (string sourceFileName in array)
                {
                    string destFileName = Path.Combine(text2, Path.GetFileName(sourceFileName));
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
