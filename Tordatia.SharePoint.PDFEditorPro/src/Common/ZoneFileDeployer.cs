using System.Collections.Generic;
using System.Data;
using System.IO;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration.Health;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using Tordatia.SharePoint.Common;
using Tordatia.SharePoint.Diagnostics;
using System.IO.Compression;
using Microsoft.SharePoint.Administration.Claims;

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
