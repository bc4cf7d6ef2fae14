/*
 * Handles farm-level feature lifecycle events for the editor. Activation and deactivation only
 * write trace messages. Installation schedules a FeatureInstallationJob with a fixed list of site
 * map, icon and help page resources, then registers an appSettings entry in the web.config of each
 * non-administration web application. Every web.config entry is tagged with the feature
 * definition's display name as its owner. Uninstalling walks the web applications again, removes
 * the modifications that carry that owner, and pushes the change out. The two install steps run in
 * separate try blocks, so a failure while scheduling the job is logged and the web.config step
 * still runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Principal;
using Tordatia.SharePoint.Common;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Tordatia.SharePoint.Diagnostics;

namespace Tordatia.SharePoint.PDFEditor
{
    /// <summary>
    /// Main Feature Reciever which is responsible for managing web config and site map updates.
    /// </summary>
    public class FarmFeatureReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// This event is called when a feature is activated on the Farm or System level.
        /// </summary>
        /// <param name="properties">SPFeatureReceiverProperties</param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // Activation does no work beyond tracing; everything this feature deploys happens at
            // install time.
            TraceProvider.WriteTrace(string.Format("Start FeatureActivated {0}.", properties.Feature.Definition.DisplayName));
        }

        /// <summary>
        /// This event is called when a feature is deactivated on the Farm or System level.
        /// </summary>
        /// <param name="properties">SPFeatureReceiverProperties</param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            TraceProvider.WriteTrace(string.Format("Start FeatureDeactivating {0}.", properties.Feature.Definition.DisplayName));
        }

        /// <summary>
        /// This event is called when a feature is installed.
        /// </summary>
        /// <param name="properties">SPFeatureReceiverProperties</param>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            try
            {
                TraceProvider.WriteTrace(string.Format("Start FeatureInstalled {0}. Identity: {1}", properties.Definition.DisplayName, WindowsIdentity.GetCurrent().Name));

                // Each resource pairs a type with a destination. The admin site map and the help
                // page go only to Central Administration, while the site map and icon go to both
                // destinations.
                List<DeploymentResource> resources = new List<DeploymentResource>();
                resources.Add(new DeploymentResource(DeploymentResourceType.AdminSiteMap, DeploymentResourceDestination.CentralAdministration, "AdminSiteMap.xml"));
                resources.Add(new DeploymentResource(DeploymentResourceType.WebAppSiteMap, DeploymentResourceDestination.Both, "SiteMap.xml"));
                resources.Add(new DeploymentResource(DeploymentResourceType.ResourceFile, DeploymentResourceDestination.Both, "fav.ico"));
                resources.Add(new DeploymentResource(DeploymentResourceType.ResourceFile, DeploymentResourceDestination.CentralAdministration, "License_Help.aspx"));

                // The deployment work is handed to a scheduled job keyed by the feature's display
                // name rather than done inline here.
                FeatureInstallationJob.ScheduleJob(properties.Definition.DisplayName, resources.ToArray());

                TraceProvider.WriteTrace(string.Format("Done FeatureInstalled {0}", properties.Definition.DisplayName));
            }
            catch (Exception ex)
            {
                // The failure is wrapped and written to the event log instead of being rethrown,
                // so installation goes on to the web.config step.
                EventLog.WriteEntry(new Exception("Uncaught FeatureInstalled Exception", ex));
            }

            // Now add the Web.Config modifications
            try
            {
                // This runs even if scheduling the job failed. AddWebConfigMods catches its own
                // exceptions, so this catch only sees failures raised outside its body.
                AddWebConfigMods(properties);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(new Exception("Uncaught FeatureInstalled Exception", ex));
            }
        }

        /// <summary>
        /// This event is called when a feature is uninstalled.
        /// </summary>
        /// <param name="properties">SPFeatureReceiverProperties</param>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            try
            {
                    // GetValue with an empty name looks up the farm's default SPWebService. Each
                    // of its web applications except Central Administration is scanned for
                    // modifications this feature owns.
                    foreach (SPWebApplication webApplication in SPFarm.Local.Services.GetValue<SPWebService>(string.Empty).WebApplications)
                    {
                        try
                        {
                            // Skip the Administration web application.
                            if (!webApplication.IsAdministrationWebApplication)
                            {
                                // Modifications are matched by Owner against the feature's display
                                // name, which is the same owner string
                                // AddWebConfigAppSettingModifications sets. Entries added under a
                                // different display name would not be matched.
                                Collection<SPWebConfigModification> modifications = webApplication.WebConfigModifications;

                                int originalCount = modifications.Count;
                                // Iterating backwards keeps the remaining indexes valid while
                                // items are removed. A forward loop would skip the element after
                                // each removal.
                                for (int index = originalCount - 1; index >= 0; index--)
                                {
                                    SPWebConfigModification modification = modifications[index];
                                    if (modification.Owner == properties.Definition.DisplayName)
                                    {
                                        modifications.Remove(modification);
                                    }
                                }

                                // Comparing against the starting count means Update and
                                // ApplyWebConfigModifications run only for web applications that
                                // actually lost an entry.
                                if (originalCount > modifications.Count)
                                {
                                    // Update the affected web application.
                                    webApplication.Update();
                                    // Update only stores the modification list;
                                    // ApplyWebConfigModifications is the step that rewrites the
                                    // web.config files.
                                    webApplication.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error in one web application is reported, and the loop moves on
                            // to the next one.
                            ExceptionHelper.ProcessException(new Exception("Error removing web config modifications.", ex), null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This covers failures outside the per-application loop body, such as looking
                    // up the web service.
                    ExceptionHelper.ProcessException(new Exception("Error removing web config modifications.", ex), null);
                }

            TraceProvider.WriteTrace(string.Format("Done FeatureUninstalling {0}", properties.Definition.DisplayName));
        }

        /// <summary>
        /// Adds the web config mods.
        /// </summary>
        /// <param name="e">SPFeatureReceiverProperties</param>
        private void AddWebConfigMods(SPFeatureReceiverProperties e)
        {
            try
            {
                SPWebService wss = SPFarm.Local.Services.GetValue<SPWebService>(string.Empty);
                foreach (SPWebApplication webApplication in wss.WebApplications)
                {
                    // Skip the Administration web application.
                    if (!webApplication.IsAdministrationWebApplication)
                    {
                        // Each non-administration web application gets up to six attempts. On
                        // success the loop breaks. After the sixth failure the method moves on to
                        // the next web application without any further signal. Example: if
                        // attempts 1 and 2 throw, attempt 3 starts about 20 seconds after attempt
                        // 1.
                        int count = 1;
                        while (count <= 6)
                        {
                            TraceProvider.WriteTrace(string.Format("Adding Web.Config Modification. Attempt {0}. WebApplication '{1}'", count, webApplication.Name));
                            try
                            {
                                AddWebConfigAppSettingModifications(webApplication, e.Definition.DisplayName);

                                TraceProvider.WriteTrace(string.Format("Added Web.Config Modification. Attempt {0}. WebApplication '{1}'", count, webApplication.Name));
                                break;
                            }
                            catch (Exception ex)
                            {
                                ExceptionHelper.ProcessException(new Exception(string.Format("Failed to remove web config modification on attempt {0}", count), ex), null);
                                count++;
                                // The sleep blocks the installing thread for 10 seconds after
                                // every failed attempt, including the sixth, so six failures cost
                                // about a minute per web application.
                                System.Threading.Thread.Sleep(10000);
                            }
                        }
                    }
                }
            } catch (Exception ex)
            {
                // This only catches errors outside the retry loop, such as enumerating the web
                // applications; errors inside an attempt are handled by the retry catch.
                ExceptionHelper.ProcessException(new Exception("Error removing web config modifications.", ex), null);
            }
        }

        /// <summary>
        /// Adds the web config app setting modifications.
        /// </summary>
        /// <param name="webApplication">A web application to modify.</param>
        /// <param name="modName">The name of the web config modification onwner.</param>
        private void AddWebConfigAppSettingModifications(SPWebApplication webApplication, string modName)
        {
            // sectionName and sectionPath describe the appSettings section under configuration.
            // name is the XPath that identifies the child node within path, and value is the
            // complete element written into web.config.
            const string sectionName = "appSettings";
            const string sectionPath = "configuration";
            const string name = "add[@key='sharepointApplicationClass']";
            const string path = "appSettings";
            const string value = "<add key=\"sharepointApplicationClass\" value=\"Tordatia.SharePoint.PDFEditor.WebApplication, Tordatia.SharePoint.PDFEditorPro, Version=1.0.6.6, Culture=neutral, PublicKeyToken=ff2092ff2bbe23e4\" />";


            // Check if the modification already is in the web.config.
            TraceProvider.WriteTrace("Checking for existing web config modification: " + name);
            // A modification counts as already present only if Owner, Path and Value all match. If
            // the value differs, a new modification is added alongside any existing one with the
            // same name.
            bool found = false;
            Collection<SPWebConfigModification> modifications = webApplication.WebConfigModifications;
            for (int i = 0; i < modifications.Count; i++)
            {
                SPWebConfigModification modification = modifications[i];
                if (modification.Owner == modName && modification.Path == path && modification.Value == value) {
                    TraceProvider.WriteTrace("Found existing web.config modification: " + name);
                    found = true;
                    break;
                }
            }

            if (!found)
            {
                TraceProvider.WriteTrace(string.Format(string.Format("Inserting web.config modification in '{0}': {1}", webApplication.Name, name)));

                // Have to insert a dummy value first, otherwise the web.config modification won't work.
                SPWebConfigModification modificationDummy = new SPWebConfigModification(sectionName, sectionPath);
                // Both the section and the child node carry the same owner, so FeatureUninstalling
                // removes them together.
                modificationDummy.Owner = modName;
                modificationDummy.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureSection;
                webApplication.WebConfigModifications.Add(modificationDummy);
                // The section is persisted with its own Update before the child node that depends
                // on it is added.
                webApplication.Update();

                SPWebConfigModification modification = new SPWebConfigModification(name, path);
                modification.Owner = modName;
                modification.Value = value;
                // EnsureChildNode adds the element when no node matching name exists under
                // appSettings, and leaves a matching node in place.
                modification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                webApplication.WebConfigModifications.Add(modification);
                webApplication.Update();
            }

            // Make SharePoint push the changes out to all servers.
            webApplication.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();

        }
    }
}
