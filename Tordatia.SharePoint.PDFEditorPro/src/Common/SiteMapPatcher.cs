/*
 * Merges siteMapNode elements from hive source files into the sitemap files of web application
 * zones. ApplySiteMapResources gathers the elements and chooses the web services from the
 * resource's destination. ApplyToWebApplicationFiles then backs up each existing sitemap file
 * before MergeElementsIntoFile rewrites it. Each element replaces the nodes with the same url
 * under the provider whose siteMapFile matches the element's path attribute.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint.Administration;
using System.Xml;

namespace Tordatia.SharePoint.Common
{
    internal sealed class SiteMapPatcher
    {
        internal static void ApplySiteMapResources(DeploymentResource resource)
        {
            List<XmlElement> elements = new List<XmlElement>();
            string hivePath = CompatibilityHelper.GetGenericSetupPath(string.Empty);
            string path = Path.Combine(hivePath, resource.HiveSourcePath);
            // The source path is split into a folder and a wildcard file pattern, so several
            // source files can contribute elements.
            string[] files = Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path));
            foreach (string file in files)
            {
                elements.AddRange(LoadElementsFromFile(file));
            }

            // With no elements found, no sitemap file is backed up or rewritten.
            if (elements.Count <= 0)
            {
                return;
            }

            List<SPWebService> services = new List<SPWebService>();
            if (resource.Destination == DeploymentResourceDestination.CentralAdministration || resource.Destination == DeploymentResourceDestination.Both)
            {
                services.Add(SPWebService.AdministrationService);
            }

            if (resource.Destination == DeploymentResourceDestination.WebApplications || resource.Destination == DeploymentResourceDestination.Both)
            {
                // Adds the farm's SPWebService that is registered under an empty name.
                services.Add(SPFarm.Local.Services.GetValue<SPWebService>(string.Empty));
            }

            ApplyToWebApplicationFiles(services, elements, resource);
        }

        internal static void MergeElementsIntoFile(List<XmlElement> elements, string filePath)
        {
            XmlDocument xmlDocument = new XmlDocument();
            // A null resolver stops the parser from fetching external resources such as DTDs while
            // loading.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(filePath);
            foreach (XmlElement element in elements)
            {
                XmlAttribute pathAttribute = element.Attributes["path"];
                // Elements without a path attribute go to the provider whose siteMapFile is "/".
                string siteMapFile = ((pathAttribute == null) ? "/" : pathAttribute.Value);
                // Every source element must carry a url attribute, because its Value is read
                // without a null check.
                string url = element.Attributes["url"].Value;
                // Both lookup values are lowercased and XPath equality is case-sensitive, so a
                // path of /_layouts/A.sitemap only matches a provider stored as
                // /_layouts/a.sitemap.
                string providerXPath = string.Format(".//SiteMapProvider[@siteMapFile='{0}']", siteMapFile.ToLowerInvariant());
                XmlNode provider = xmlDocument.DocumentElement.SelectSingleNode(providerXPath);
                // If the file has no matching provider, the element is left out of that file
                // without any message.
                if (provider != null)
                {
                    string nodeXPath = string.Format(".//siteMapNode[@url='{0}']", url.ToLowerInvariant());
                    // Existing nodes with the same url are removed first, so repeating the merge
                    // replaces entries instead of duplicating them.
                    foreach (XmlNode existingNode in provider.SelectNodes(nodeXPath))
                    {
                        existingNode.ParentNode.RemoveChild(existingNode);
                    }

                    // ImportNode deep-copies the element into this document, and the copy is
                    // appended as the provider's last child.
                    provider.AppendChild(xmlDocument.ImportNode(element, true));
                }
            }

            xmlDocument.Save(filePath);
        }

        internal static void ApplyToWebApplicationFiles(List<SPWebService> services, List<XmlElement> elements, DeploymentResource resource)
        {
            foreach (SPWebService service in services)
            {
                List<string> siteMapFiles = new List<string>();
                foreach (SPWebApplication webApplication in service.WebApplications)
                {
                    // Web.Admin.sitemap is used only for the administration web application with
                    // an AdminSiteMap resource; every other case uses web.sitemap.
                    string fileName = ((!webApplication.IsAdministrationWebApplication || resource.Type != DeploymentResourceType.AdminSiteMap) ? "web.sitemap" : "Web.Admin.sitemap");
                    foreach (KeyValuePair<SPUrlZone, SPIisSettings> zone in webApplication.IisSettings)
                    {
                        // One path is collected per IIS zone, so a web application extended to
                        // several zones has every zone's file patched.
                        siteMapFiles.Add(Path.Combine(zone.Value.Path.FullName, fileName));
                    }
                }

                foreach (string siteMapFile in siteMapFiles)
                {
                    // Missing sitemap files are skipped, not created.
                    if (File.Exists(siteMapFile))
                    {
                        // The backup is taken before MergeElementsIntoFile saves over the file.
                        DeploymentWorker.BackupFile(siteMapFile);
                        MergeElementsIntoFile(elements, siteMapFile);
                    }
                }
            }
        }

        internal static List<XmlElement> LoadElementsFromFile(string filePath)
        {
            List<XmlElement> elements = new List<XmlElement>();
            // A missing file yields an empty list instead of an exception.
            if (File.Exists(filePath))
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(filePath);
                // Only siteMapNode elements that are direct children of a siteMap element are
                // collected; nested nodes travel inside their parent.
                foreach (XmlNode node in xmlDocument.SelectNodes(".//siteMap/siteMapNode"))
                {
                    elements.Add(node as XmlElement);
                }
            }

            return elements;
        }
    }
}
