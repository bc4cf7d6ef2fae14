/*
 * Enumerates destination choices for deployment resources, including a Delete option.
 */
namespace Tordatia.SharePoint.Common
{
    public enum DeploymentResourceDestination
    {
        WebApplications,
        CentralAdministration,
        Both,
        Delete

    }
}
