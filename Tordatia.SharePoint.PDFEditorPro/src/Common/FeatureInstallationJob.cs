using System;
using Microsoft.SharePoint.Administration;

namespace Tordatia.SharePoint.Common
{
    /// <summary>
    /// One-time timer job that deploys the feature's resources on the servers of the farm.
    /// </summary>
    public class FeatureInstallationJob : SPJobDefinition
    {
        [Persisted]
        private DeploymentResource[] resources;

        /// <summary>
        /// Initializes a new instance of the FeatureInstallationJob class (used when the timer service loads the job).
        /// </summary>
        public FeatureInstallationJob()
        {
        }

        /// <summary>
        /// Initializes a new instance of the FeatureInstallationJob class.
        /// </summary>
        /// <param name="name">Name of the job</param>
        /// <param name="webApplication">Web application the job is attached to</param>
        /// <param name="resources">Resources the job deploys</param>
        public FeatureInstallationJob(string name, SPWebApplication webApplication, DeploymentResource[] resources)
            : base(name, webApplication, null, SPJobLockType.None)
        {
            this.resources = resources;
        }

        /// <summary>
        /// Creates the deployment job of a feature on Central Administration and runs it at once.
        /// </summary>
        /// <param name="featureName">Name of the feature</param>
        /// <param name="resources">Resources to deploy</param>
        public static void ScheduleJob(string featureName, DeploymentResource[] resources)
        {
            SPWebApplication administration = null;
            foreach (SPWebApplication webApplication in SPWebService.AdministrationService.WebApplications)
            {
                administration = webApplication;
            }

            FeatureInstallationJob job = new FeatureInstallationJob(string.Format("{0} deployment", featureName), administration, resources);
            job.Update();
            job.RunNow();
        }

        /// <summary>
        /// Deploys the resources, then removes the job (it runs once).
        /// </summary>
        /// <param name="targetInstanceId">Not used</param>
        public override void Execute(Guid targetInstanceId)
        {
            try
            {
                DeploymentWorker.Deploy(resources);
            }
            finally
            {
                Delete();
            }
        }
    }
}
