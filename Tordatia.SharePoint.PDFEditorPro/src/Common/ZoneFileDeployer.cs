/*
 * Copies files matching a hive-relative pattern into the bin folder of every IIS zone of the
 * selected web applications, overwriting existing copies. DeployToServices maps the resource's
 * destination to the administration service, the farm's default-named web service, or both.
 * DeployToWebApplications then filters each service's web applications by that same destination
 * before copying.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint.Administration;

namespace Tordatia.SharePoint.Common
{
    internal sealed class ZoneFileDeployer
    {
        internal static void DeployToServices(DeploymentResource resource)
        {
            List<SPWebService> services = new List<SPWebService>();
            if (resource.Destination == DeploymentResourceDestination.CentralAdministration || resource.Destination == DeploymentResourceDestination.Both)
            {
                services.Add(SPWebService.AdministrationService);
            }
            if (resource.Destination == DeploymentResourceDestination.WebApplications || resource.Destination == DeploymentResourceDestination.Both)
            {
                services.Add(SPFarm.Local.Services.GetValue<SPWebService>(string.Empty));
            }
            DeployToWebApplications(services, resource);
        }

        internal static void DeployToWebApplications(List<SPWebService> services, DeploymentResource resource)
        {
            string hivePath = CompatibilityHelper.GetGenericSetupPath(string.Empty);

            foreach (SPWebService service in services)
            {
                foreach (SPWebApplication webApplication in service.WebApplications)
                {
                    // Both selects every web application of the collected services.
                    // CentralAdministration selects only administration web applications, and
                    // WebApplications only the others. Any other destination, such as Delete,
                    // copies nothing.
                    bool deploy = false;
                    if (resource.Destination == DeploymentResourceDestination.Both)
                    {
                        deploy = true;
                    }

                    if (resource.Destination == DeploymentResourceDestination.CentralAdministration && webApplication.IsAdministrationWebApplication)
                    {
                        deploy = true;
                    }

                    if (resource.Destination == DeploymentResourceDestination.WebApplications && !webApplication.IsAdministrationWebApplication)
                    {
                        deploy = true;
                    }

                    if (deploy)
                    {
                        foreach (KeyValuePair<SPUrlZone, SPIisSettings> zone in webApplication.IisSettings)
                        {
                            // The source file list is rebuilt for every zone, from the same
                            // pattern each time.
                            string searchPath = Path.Combine(hivePath, resource.HiveSourcePath);
                            string[] files = Directory.GetFiles(Path.GetDirectoryName(searchPath), Path.GetFileName(searchPath));
                            foreach (string file in files)
                            {
                                // Zones without a bin folder are skipped; the folder is never
                                // created.
                                if (Directory.Exists(Path.Combine(zone.Value.Path.FullName, "bin")))
                                {
                                    string destFileName = Path.Combine(zone.Value.Path.FullName, "bin", Path.GetFileName(file));
                                    File.Copy(file, destFileName, true);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
