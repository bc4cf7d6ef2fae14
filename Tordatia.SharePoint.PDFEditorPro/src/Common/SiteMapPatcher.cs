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
            List<XmlElement> list = new List<XmlElement>();
            string text = CompatibilityHelper.GetGenericSetupPath(string.Empty);
            string path = Path.Combine(text, resource.HiveSourcePath);
            string[] files = Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path));
            string[] array = files;
            foreach (string text2 in array)
            {
                list.AddRange(LoadElementsFromFile(text2));
            }

            if (list.Count <= 0)
            {
                return;
            }

            List<SPWebService> list2 = new List<SPWebService>();
            if (resource.Destination == DeploymentResourceDestination.CentralAdministration || resource.Destination == DeploymentResourceDestination.Both)
            {
                list2.Add(SPWebService.AdministrationService);
            }

            if (resource.Destination == DeploymentResourceDestination.WebApplications || resource.Destination == DeploymentResourceDestination.Both)
            {
                list2.Add(SPFarm.Local.Services.GetValue<SPWebService>(string.Empty));
            }

            ApplyToWebApplicationFiles(list2, list, resource);
        }

        internal static void MergeElementsIntoFile(List<XmlElement> elements, string filePath)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(filePath);
            foreach (XmlElement item in elements)
            {
                XmlAttribute xmlAttribute = item.Attributes["path"];
                string value = ((xmlAttribute == null) ? "/" : xmlAttribute.Value);
                string value2 = item.Attributes["url"].Value;
                string xpath = string.Format(".//SiteMapProvider[@siteMapFile='{0}']", value.ToLowerInvariant());
                XmlNode xmlNode = xmlDocument.DocumentElement.SelectSingleNode(xpath);
                if (xmlNode != null)
                {
                    string xpath2 = string.Format(".//siteMapNode[@url='{0}']", value2.ToLowerInvariant());
                    XmlNodeList xmlNodeList = xmlNode.SelectNodes(xpath2);
                    foreach (XmlNode item2 in xmlNodeList)
                    {
                        item2.ParentNode.RemoveChild(item2);
                    }

                    xmlNode.AppendChild(xmlDocument.ImportNode(item, true));
                }
            }

            xmlDocument.Save(filePath);
        }

        internal static void ApplyToWebApplicationFiles(List<SPWebService> services, List<XmlElement> elements, DeploymentResource resource)
        {
            foreach (SPWebService item in services)
            {
                List<string> list = new List<string>();
                foreach (SPWebApplication item2 in item.WebApplications)
                {
                    string text = null;
                    text = ((!item2.IsAdministrationWebApplication || resource.Type != DeploymentResourceType.AdminSiteMap) ? "web.sitemap" : "Web.Admin.sitemap");
                    foreach (KeyValuePair<SPUrlZone, SPIisSettings> item3 in item2.IisSettings)
                    {
                        list.Add(Path.Combine(item3.Value.Path.FullName, text));
                    }
                }

                foreach (string item4 in list)
                {
                    if (File.Exists(item4))
                    {
                        DeploymentWorker.fr(item4);
                        MergeElementsIntoFile(elements, item4);
                    }
                }
            }
        }

        internal static List<XmlElement> LoadElementsFromFile(string filePath)
        {
            List<XmlElement> list = new List<XmlElement>();
            if (File.Exists(filePath))
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(filePath);
                XmlNodeList xmlNodeList = xmlDocument.SelectNodes(".//siteMap/siteMapNode");
                foreach (XmlNode item in xmlNodeList)
                {
                    list.Add(item as XmlElement);
                }
            }

            return list;
        }
    }
}
