using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint.Administration;

namespace Tordatia.SharePoint.Common
{
    internal sealed class ZoneFileDeployer
    {
        internal static void DeployToServices(DeploymentResource resource)
        {
            List<SPWebService> list = new List<SPWebService>();
            if (resource.Destination == DeploymentResourceDestination.CentralAdministration || resource.Destination == DeploymentResourceDestination.Both)
            {
                list.Add(SPWebService.AdministrationService);
            }
            if (resource.Destination == DeploymentResourceDestination.WebApplications || resource.Destination == DeploymentResourceDestination.Both)
            {
                list.Add(SPFarm.Local.Services.GetValue<SPWebService>(string.Empty));
            }
            DeployToWebApplications(list, resource);
        }

        internal static void DeployToWebApplications(List<SPWebService> services, DeploymentResource resource)
        {
            string text = CompatibilityHelper.GetGenericSetupPath(string.Empty);

            foreach (SPWebService item in services)
            {
                foreach (SPWebApplication item2 in item.WebApplications)
                {
                    bool flag = false;
                    if (resource.Destination == DeploymentResourceDestination.Both)
                    {
                        flag = true;
                    }

                    if (resource.Destination == DeploymentResourceDestination.CentralAdministration && item2.IsAdministrationWebApplication)
                    {
                        flag = true;
                    }

                    if (resource.Destination == DeploymentResourceDestination.WebApplications && !item2.IsAdministrationWebApplication)
                    {
                        flag = true;
                    }

                    if (flag)
                    {
                        foreach (KeyValuePair<SPUrlZone, SPIisSettings> item3 in item2.IisSettings)
                        {
                            string searchPath = Path.Combine(text, resource.HiveSourcePath);
                            string[] files = Directory.GetFiles(Path.GetDirectoryName(searchPath), Path.GetFileName(searchPath));
                            foreach (string text2 in files)
                            {
                                if (Directory.Exists(Path.Combine(item3.Value.Path.FullName, "bin")))
                                {
                                    string destFileName = Path.Combine(item3.Value.Path.FullName, "bin", Path.GetFileName(text2));
                                    File.Copy(text2, destFileName, true);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
