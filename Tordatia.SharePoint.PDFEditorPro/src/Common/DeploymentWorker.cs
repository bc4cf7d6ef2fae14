using System;
using System.IO;
using Tordatia.SharePoint.Diagnostics;

namespace Tordatia.SharePoint.Common
{
    /// <summary>
    /// Deploys the feature's resources to the hive and the web application folders.
    /// </summary>
    internal sealed class DeploymentWorker
    {
        /// <summary>
        /// Deploys each resource by its type, then patches the web.config files from the hive's config folder.
        /// </summary>
        /// <param name="resources">Resources to deploy</param>
        internal static void Deploy(DeploymentResource[] resources)
        {
            foreach (DeploymentResource resource in resources)
            {
                TraceProvider.WriteTrace(string.Format("Deploying {0} ({1}, {2})", resource.HiveSourcePath, resource.Type, resource.Destination));
                switch (resource.Type)
                {
                    case DeploymentResourceType.WebAppSiteMap:
                    case DeploymentResourceType.AdminSiteMap:
                        SiteMapPatcher.ApplySiteMapResources(resource);
                        break;
                    case DeploymentResourceType.ResourceFile:
                        ZoneFileDeployer.DeployToServices(resource);
                        break;
                    case DeploymentResourceType.HiveFile:
                        FileDeployer.DeployFiles(resource);
                        break;
                }
            }

            XmlConfigPatcher.PatchWebApplicationConfigs();
        }

        /// <summary>
        /// Keeps a backup copy of a file beside it (name.yyyyMMddHHmmss.bak) before the file is rewritten.
        /// </summary>
        /// <param name="path">File about to be rewritten</param>
        internal static void BackupFile(string path)
        {
            File.Copy(path, string.Format("{0}.{1:yyyyMMddHHmmss}.bak", path, DateTime.Now), true);
        }
    }
}
