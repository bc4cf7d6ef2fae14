using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Tordatia.SharePoint.Diagnostics;
using System.Xml;

namespace Tordatia.SharePoint.Common
{
    internal sealed class XmlConfigPatcher
    {
        internal static void PatchWebApplicationConfigs()
        {
            PatchConfigs(new List<SPWebService>(){
                SPWebService.AdministrationService,
                SPFarm.Local.Services.GetValue<SPWebService>(string.Empty)
            });
        }

        private static void PatchConfigs(List<SPWebService> services)
        {
            foreach (SPWebService item in services)
            {
                foreach (SPWebApplication item2 in item.WebApplications)
                {
                    foreach (KeyValuePair<SPUrlZone, SPIisSettings> item3 in item2.IisSettings)
                    {
                        string text = Path.Combine(item3.Value.Path.FullName, "web.config");
                        if (File.Exists(text))
                        {
                            XmlDocument xmlDocument = new XmlDocument();
                            xmlDocument.XmlResolver = null;
                            xmlDocument.Load(text);

                            ApplyConfigFiles(xmlDocument);
                            DeploymentWorker.fr(text);
                            xmlDocument.Save(text);
                        }
                    }
                }
            }
        }

        private static void ApplyConfigFiles(XmlDocument webConfig)
        {
            FileInfo[] files = new DirectoryInfo(CompatibilityHelper.GetGenericSetupPath("config")).GetFiles("Tordatia.SharePoint.DeploymentWorker.WebConfig.*.xml");
            if (files.Length == 0)
            {
                return;
            }

            FileInfo[] array = files;
            foreach (FileInfo fileInfo in array)
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(fileInfo.FullName);

                ApplyConfigFile(xmlDocument, webConfig, fileInfo.FullName);
            }
        }

        private static void ApplyConfigFile(XmlDocument sourceDocument, XmlDocument targetDocument, string fileName)
        {
            XmlNodeList childNodes = sourceDocument.DocumentElement.SelectNodes("*");
            XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(targetDocument.NameTable);
            xmlNamespaceManager.AddNamespace("config", "http://schemas.microsoft.com/.NetConfiguration/v2.0");
            if (targetDocument.DocumentElement["configSections"] == null)
            {
                XmlNode xmlNode = targetDocument.SelectSingleNode("/configuration");
                if (xmlNode == null)
                {
                    throw new InvalidDataException(SPResource.GetString("DocumentNotValid", new object[2] { fileName, "/configuration" }));
                }

                XmlElement xmlElement = (XmlElement)xmlNode.PrependChild(targetDocument.CreateElement("configSections", "Tordatia.SharePoint.DeploymentWorker"));
                XmlAttribute xmlAttribute = targetDocument.CreateAttribute("xmlns");
                xmlAttribute.Value = "Tordatia.SharePoint.DeploymentWorker";
                xmlElement.Attributes.Append(xmlAttribute);
                XmlAttribute xmlAttribute2 = targetDocument.CreateAttribute("id");
                xmlAttribute2.Value = "Tordatia.SharePoint.DeploymentWorker";
                xmlElement.Attributes.Append(xmlAttribute2);
            }

            XmlNode xmlNode4 = targetDocument.DocumentElement;
            XmlNode xmlNode5 = xmlNode4["configSections"] ?? xmlNode4.AppendChild(targetDocument.CreateElement("configSections"));

            XmlNode deploymentsNode = xmlNode5["Tordatia.SharePoint.DeploymentWorker"];
            if (deploymentsNode == null)
            {
                deploymentsNode = xmlNode5.AppendChild(targetDocument.CreateElement("Tordatia.SharePoint.DeploymentWorker"));
            }
            Dictionary<Guid, bool> dictionary = GetAppliedDeployments(targetDocument);
            IEnumerator enumerator = childNodes.GetEnumerator();
            while (enumerator.MoveNext())
            {
                XmlNode xmlNode6 = (XmlNode)enumerator.Current;
                Guid empty = Guid.Empty;
                XmlAttribute xmlAttribute3 = xmlNode6.Attributes["deploymentId"];
                if (xmlAttribute3 != null)
                {
                    try
                    {
                        string value = xmlAttribute3.Value;
                        empty = new Guid(value);
                        if (dictionary.ContainsKey(empty))
                        {
                            TraceProvider.WriteTrace(string.Format("The deployment file with id {0} ({1}) was skipped because the deployment has already been applied.", value, fileName), TraceProvider.TraceSeverity.Medium);
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceProvider.WriteTrace(string.Format("The deployment id in the deployment file {0} is not valid: {1}", fileName, ex.Message), TraceProvider.TraceSeverity.Medium);
                        empty = Guid.Empty;
                    }
                }
                else
                {
                    TraceProvider.WriteTrace(string.Format("The deployment file {0} does not contain a deployment id. This may cause multiple deployments to conflict each other.", fileName), TraceProvider.TraceSeverity.High);
                }

                if (xmlNode6.NodeType == XmlNodeType.Element)
                {
                    switch (xmlNode6.Name)
                    {
                        case "add":
                        {
                            if (xmlNode6.Attributes["configSource"] != null)
                            {
                                string value2 = xmlNode6.Attributes["configSource"].Value;
                                XmlNode xmlElement4 = targetDocument.SelectSingleNode(value2, xmlNamespaceManager);
                                if (xmlElement4 != null && xmlElement4.NodeType == XmlNodeType.Element)
                                {
                                    foreach (XmlNode childNode in xmlNode6.ChildNodes)
                                    {
                                        xmlElement4.AppendChild(targetDocument.ImportNode(childNode, true));
                                    }
                                }
                            }

                            break;
                        }

                        case "remove":
                        {
                            if (xmlNode6.Attributes["configSource"] != null)
                            {
                                string value5 = xmlNode6.Attributes["configSource"].Value;
                                XmlNode xmlElement5 = targetDocument.SelectSingleNode(value5, xmlNamespaceManager);
                                if (xmlElement5 != null && xmlElement5.NodeType == XmlNodeType.Element && xmlElement5.ParentNode != null)
                                {
                                    xmlElement5.ParentNode.RemoveChild(xmlElement5);
                                }
                            }

                            break;
                        }

                        case "updateconfigsource":
                        {
                            if (xmlNode6.Attributes["configSource"] != null)
                            {
                                string value4 = xmlNode6.Attributes["configSource"].Value;
                                XmlNode xmlElement6 = targetDocument.SelectSingleNode(value4);
                                if (xmlElement6 != null && xmlElement6.NodeType == XmlNodeType.Element)
                                {
                                    foreach (XmlNode item in xmlNode6.SelectNodes("*"))
                                    {
                                        XmlNode xmlNode7 = xmlElement6.SelectSingleNode(item.Name) ?? xmlElement6.AppendChild(targetDocument.CreateElement(item.Name));
                                        foreach (XmlAttribute attribute in item.Attributes)
                                        {
                                            SetAttributeValue(targetDocument, xmlNode7, attribute.Name, attribute.Value);
                                        }
                                    }
                                }
                            }

                            break;
                        }
                    }
                }

                if (empty != Guid.Empty)
                {
                    XmlNode xmlNode8 = deploymentsNode.AppendChild(targetDocument.CreateElement("deployment"));
                    XmlAttribute xmlAttribute4 = targetDocument.CreateAttribute("deploymentId");
                    xmlAttribute4.Value = empty.ToString();
                    xmlNode8.Attributes.Append(xmlAttribute4);
                    XmlAttribute xmlAttribute5 = targetDocument.CreateAttribute("deploymentFile");
                    xmlAttribute5.Value = fileName;
                    xmlNode8.Attributes.Append(xmlAttribute5);
                    dictionary[empty] = true;
                }
            }
        }

        private static Dictionary<Guid, bool> GetAppliedDeployments(XmlDocument document)
        {
            Dictionary<Guid, bool> dictionary = new Dictionary<Guid, bool>();
            XmlNode configSections = document.DocumentElement["configSections"];
            if (configSections != null)
            {
                XmlNode xmlNode = configSections["Tordatia.SharePoint.DeploymentWorker"];
                if (xmlNode != null)
                {
                    foreach (XmlNode xmlNode2 in xmlNode.ChildNodes)
                    {
                        try
                        {
                            XmlAttribute xmlAttribute = xmlNode2.Attributes["deploymentId"];
                            if (xmlAttribute != null)
                            {
                                string value = xmlAttribute.Value;
                                Guid key = new Guid(value);
                                dictionary[key] = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceProvider.WriteTrace(string.Format("Error parsing deploymentId attribute in machine.config file: {0}", ex.Message), TraceProvider.TraceSeverity.High);
                        }
                    }
                }
            }

            return dictionary;
        }

        internal static string SetAttributeValue(XmlDocument document, XmlNode node, string attributeName, string attributeValue)
        {
            XmlNode xmlNode = node.Attributes.GetNamedItem(attributeName);
            if (xmlNode == null)
            {
                XmlAttribute xmlAttribute = document.CreateAttribute(attributeName);
                xmlAttribute.Value = attributeValue;
                node.Attributes.SetNamedItem(xmlAttribute);

                return attributeValue;
            }

            xmlNode.Value = attributeValue;

            return attributeValue;
        }
    }
}
