/*
 * Applies XML patch files from the hive's config folder to the web.config of every zone of each
 * web application in the administration service and the default-named web service. PatchConfigs
 * loads each web.config, and ApplyConfigFiles runs each matching patch file against that one
 * in-memory document. The original is then backed up and the patched document is saved. Each
 * element child of a patch file's root is an add, remove or updateconfigsource instruction, aimed
 * at the target by an XPath in its configSource attribute. Applied deployment ids are recorded
 * under configSections so that later runs skip them.
 */
using System;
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
            // The administration service and the farm's web service registered under an empty name
            // are both always patched; there is no destination filter here.
            PatchConfigs(new List<SPWebService>(){
                SPWebService.AdministrationService,
                SPFarm.Local.Services.GetValue<SPWebService>(string.Empty)
            });
        }

        private static void PatchConfigs(List<SPWebService> services)
        {
            foreach (SPWebService service in services)
            {
                foreach (SPWebApplication webApplication in service.WebApplications)
                {
                    foreach (KeyValuePair<SPUrlZone, SPIisSettings> zone in webApplication.IisSettings)
                    {
                        string configPath = Path.Combine(zone.Value.Path.FullName, "web.config");
                        if (File.Exists(configPath))
                        {
                            XmlDocument xmlDocument = new XmlDocument();
                            // A null resolver keeps the loader from fetching external DTDs or
                            // entities referenced by web.config.
                            xmlDocument.XmlResolver = null;
                            xmlDocument.Load(configPath);

                            ApplyConfigFiles(xmlDocument);
                            // The file on disk is still unchanged at this point, so the backup
                            // holds the pre-patch content. The save happens even when no patch
                            // file exists or nothing changed.
                            DeploymentWorker.BackupFile(configPath);
                            xmlDocument.Save(configPath);
                        }
                    }
                }
            }
        }

        private static void ApplyConfigFiles(XmlDocument webConfig)
        {
            // Patch files are found by name pattern in the hive's config folder.
            FileInfo[] files = new DirectoryInfo(CompatibilityHelper.GetGenericSetupPath("config")).GetFiles("Tordatia.SharePoint.DeploymentWorker.WebConfig.*.xml");
            // Returning early leaves the document untouched, but the caller still backs it up and
            // saves it.
            if (files.Length == 0)
            {
                return;
            }

            foreach (FileInfo fileInfo in files)
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                // Every patch file modifies the same web.config document, so later files see the
                // changes made by earlier ones.
                xmlDocument.Load(fileInfo.FullName);

                ApplyConfigFile(xmlDocument, webConfig, fileInfo.FullName);
            }
        }

        private static void ApplyConfigFile(XmlDocument sourceDocument, XmlDocument targetDocument, string fileName)
        {
            // The "*" step selects only element children of the patch root, so each entry is an
            // element.
            XmlNodeList childNodes = sourceDocument.DocumentElement.SelectNodes("*");
            // The "config" prefix lets add and remove XPaths address elements in that namespace.
            // The updateconfigsource branch queries without this manager, so its XPaths cannot use
            // the prefix.
            XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(targetDocument.NameTable);
            xmlNamespaceManager.AddNamespace("config", "http://schemas.microsoft.com/.NetConfiguration/v2.0");
            // When configSections is missing, it is created as the first child of configuration,
            // the position .NET configuration requires for that element.
            if (targetDocument.DocumentElement["configSections"] == null)
            {
                XmlNode xmlNode = targetDocument.SelectSingleNode("/configuration");
                if (xmlNode == null)
                {
                    // Throws if the web.config root is not a configuration element; the message
                    // names the patch file being applied.
                    throw new InvalidDataException(SPResource.GetString("DocumentNotValid", new object[2] { fileName, "/configuration" }));
                }

                XmlElement xmlElement = (XmlElement)xmlNode.PrependChild(targetDocument.CreateElement("configSections", "Tordatia.SharePoint.DeploymentWorker"));
                XmlAttribute xmlnsAttribute = targetDocument.CreateAttribute("xmlns");
                xmlnsAttribute.Value = "Tordatia.SharePoint.DeploymentWorker";
                xmlElement.Attributes.Append(xmlnsAttribute);
                XmlAttribute idAttribute = targetDocument.CreateAttribute("id");
                idAttribute.Value = "Tordatia.SharePoint.DeploymentWorker";
                xmlElement.Attributes.Append(idAttribute);
            }

            XmlNode root = targetDocument.DocumentElement;
            // Re-reads configSections, which now exists either from the original file or from the
            // block above.
            XmlNode configSections = root["configSections"] ?? root.AppendChild(targetDocument.CreateElement("configSections"));

            // Holds one deployment child per recorded id; it is created on first use.
            XmlNode deploymentsNode = configSections["Tordatia.SharePoint.DeploymentWorker"];
            if (deploymentsNode == null)
            {
                deploymentsNode = configSections.AppendChild(targetDocument.CreateElement("Tordatia.SharePoint.DeploymentWorker"));
            }
            // This dictionary is updated as entries are recorded, so an id repeated later in the
            // same run is skipped as well.
            Dictionary<Guid, bool> appliedDeployments = GetAppliedDeployments(targetDocument);
            foreach (XmlNode entry in childNodes)
            {
                // Guid.Empty marks an entry that is applied but not recorded.
                Guid deploymentId = Guid.Empty;
                XmlAttribute deploymentIdAttribute = entry.Attributes["deploymentId"];
                if (deploymentIdAttribute != null)
                {
                    try
                    {
                        string id = deploymentIdAttribute.Value;
                        // The Guid constructor throws on a malformed value; the catch below logs
                        // it, and the entry is then applied without being recorded.
                        deploymentId = new Guid(id);
                        if (appliedDeployments.ContainsKey(deploymentId))
                        {
                            TraceProvider.WriteTrace(string.Format("The deployment file with id {0} ({1}) was skipped because the deployment has already been applied.", id, fileName), TraceProvider.TraceSeverity.Medium);
                            // Skips the whole entry, including its instruction and its recording.
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceProvider.WriteTrace(string.Format("The deployment id in the deployment file {0} is not valid: {1}", fileName, ex.Message), TraceProvider.TraceSeverity.Medium);
                        deploymentId = Guid.Empty;
                    }
                }
                else
                {
                    // Entries without an id are applied on every run, because nothing is recorded
                    // for them.
                    TraceProvider.WriteTrace(string.Format("The deployment file {0} does not contain a deployment id. This may cause multiple deployments to conflict each other.", fileName), TraceProvider.TraceSeverity.High);
                }

                if (entry.NodeType == XmlNodeType.Element)
                {
                    switch (entry.Name)
                    {
                        case "add":
                        {
                            if (entry.Attributes["configSource"] != null)
                            {
                                string xpath = entry.Attributes["configSource"].Value;
                                // add: deep-imports every child node of the instruction and
                                // appends it to the target element; a missing or non-element
                                // target is ignored.
                                XmlNode target = targetDocument.SelectSingleNode(xpath, xmlNamespaceManager);
                                if (target != null && target.NodeType == XmlNodeType.Element)
                                {
                                    foreach (XmlNode childNode in entry.ChildNodes)
                                    {
                                        target.AppendChild(targetDocument.ImportNode(childNode, true));
                                    }
                                }
                            }

                            break;
                        }

                        case "remove":
                        {
                            if (entry.Attributes["configSource"] != null)
                            {
                                string xpath = entry.Attributes["configSource"].Value;
                                XmlNode target = targetDocument.SelectSingleNode(xpath, xmlNamespaceManager);
                                // remove: detaches the target element together with its whole
                                // subtree.
                                if (target != null && target.NodeType == XmlNodeType.Element && target.ParentNode != null)
                                {
                                    target.ParentNode.RemoveChild(target);
                                }
                            }

                            break;
                        }

                        case "updateconfigsource":
                        {
                            if (entry.Attributes["configSource"] != null)
                            {
                                string xpath = entry.Attributes["configSource"].Value;
                                // updateconfigsource: for each child element, the first same-named
                                // child of the target is found or created, then each attribute is
                                // copied over it. For example, pages validateRequest="false"
                                // applied to pages theme="t" yields pages theme="t"
                                // validateRequest="false".
                                XmlNode target = targetDocument.SelectSingleNode(xpath);
                                if (target != null && target.NodeType == XmlNodeType.Element)
                                {
                                    foreach (XmlNode source in entry.SelectNodes("*"))
                                    {
                                        XmlNode targetChild = target.SelectSingleNode(source.Name) ?? target.AppendChild(targetDocument.CreateElement(source.Name));
                                        foreach (XmlAttribute attribute in source.Attributes)
                                        {
                                            SetAttributeValue(targetDocument, targetChild, attribute.Name, attribute.Value);
                                        }
                                    }
                                }
                            }

                            break;
                        }
                    }
                }

                // Only entries with a parsed id get a deployment record, which stores the id and
                // the full path of the patch file.
                if (deploymentId != Guid.Empty)
                {
                    XmlNode deployment = deploymentsNode.AppendChild(targetDocument.CreateElement("deployment"));
                    XmlAttribute idAttribute = targetDocument.CreateAttribute("deploymentId");
                    idAttribute.Value = deploymentId.ToString();
                    deployment.Attributes.Append(idAttribute);
                    XmlAttribute fileAttribute = targetDocument.CreateAttribute("deploymentFile");
                    fileAttribute.Value = fileName;
                    deployment.Attributes.Append(fileAttribute);
                    appliedDeployments[deploymentId] = true;
                }
            }
        }

        private static Dictionary<Guid, bool> GetAppliedDeployments(XmlDocument document)
        {
            Dictionary<Guid, bool> deployments = new Dictionary<Guid, bool>();
            // Only a configSections element directly under the root is searched, the same place
            // where ApplyConfigFile writes the records.
            XmlNode configSections = document.DocumentElement["configSections"];
            if (configSections != null)
            {
                XmlNode deploymentsNode = configSections["Tordatia.SharePoint.DeploymentWorker"];
                if (deploymentsNode != null)
                {
                    foreach (XmlNode deployment in deploymentsNode.ChildNodes)
                    {
                        try
                        {
                            XmlAttribute idAttribute = deployment.Attributes["deploymentId"];
                            if (idAttribute != null)
                            {
                                // Duplicate ids collapse into one key; records with a malformed id
                                // are logged and skipped instead of stopping the patch.
                                deployments[new Guid(idAttribute.Value)] = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            TraceProvider.WriteTrace(string.Format("Error parsing deploymentId attribute in machine.config file: {0}", ex.Message), TraceProvider.TraceSeverity.High);
                        }
                    }
                }
            }

            return deployments;
        }

        /// <summary>
        /// Overwrites the value of an existing attribute with that qualified name or adds a new
        /// attribute, and in both cases returns the value passed in.
        /// </summary>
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
