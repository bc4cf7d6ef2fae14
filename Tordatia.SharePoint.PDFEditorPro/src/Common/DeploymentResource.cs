using System;
using System.IO;

namespace Tordatia.SharePoint.Common
{
    /// <summary>
    /// A file of the feature that the deployment job puts in place.
    /// </summary>
    [Serializable]
    public class DeploymentResource
    {
        /// <summary>
        /// Hive folder that holds the feature's files.
        /// </summary>
        private static readonly string FeatureFolder = Path.Combine("TEMPLATE", "FEATURES", "TordatiaPDFEditor");

        /// <summary>
        /// Initializes a new instance of the DeploymentResource class.
        /// </summary>
        /// <param name="type">What kind of file it is and how it is deployed</param>
        /// <param name="destination">Web applications it goes to (or Delete)</param>
        /// <param name="fileName">File name (or pattern) in the feature's folder</param>
        public DeploymentResource(DeploymentResourceType type, DeploymentResourceDestination destination, string fileName)
        {
            Type = type;
            Destination = destination;
            HiveSourcePath = Path.Combine(FeatureFolder, fileName);
        }

        /// <summary>
        /// What kind of file it is and how it is deployed.
        /// </summary>
        public DeploymentResourceType Type { get; private set; }

        /// <summary>
        /// Web applications the file goes to (or Delete).
        /// </summary>
        public DeploymentResourceDestination Destination { get; private set; }

        /// <summary>
        /// Path of the file in the hive, relative to the hive.
        /// </summary>
        public string HiveSourcePath { get; private set; }

        /// <summary>
        /// Hive folder a HiveFile goes to: the folder of the application pages, relative to the hive.
        /// </summary>
        public string HiveDestinationPath
        {
            get { return Path.Combine("TEMPLATE", "LAYOUTS", "Tordatia"); }
        }
    }
}
