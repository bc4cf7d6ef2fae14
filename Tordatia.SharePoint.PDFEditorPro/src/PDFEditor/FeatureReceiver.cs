/*
 * Feature receiver whose four lifecycle handlers only write trace messages and do no deployment
 * work. Activation and deactivation read the display name through properties.Feature, while
 * install and uninstall read it through properties.Definition.
 */
using Microsoft.SharePoint;
using Tordatia.SharePoint.Diagnostics;
using System.Security.Principal;


namespace Tordatia.SharePoint.PDFEditor {
	/// <summary>
	/// This class handles events raised during feature activation, deactivation, installation and uninstallation.
	/// </summary>
    public class FeatureReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            TraceProvider.WriteTrace(string.Format("Start FeatureActivated {0}.", properties.Feature.Definition.DisplayName));
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            TraceProvider.WriteTrace(string.Format("Start FeatureDeactivating {0}.", properties.Feature.Definition.DisplayName));
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            // Traces the Windows account performing the install next to the feature's display
            // name.
            TraceProvider.WriteTrace(string.Format("Start FeatureInstalled {0}. Identity: {1}", properties.Definition.DisplayName, WindowsIdentity.GetCurrent().Name));
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            TraceProvider.WriteTrace(string.Format("Done FeatureUninstalling {0}", properties.Definition.DisplayName));
        }
    }
}
