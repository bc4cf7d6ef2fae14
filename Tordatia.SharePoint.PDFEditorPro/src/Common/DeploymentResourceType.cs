/*
 * Enumerates deployment resource kinds: two site maps, resource files and hive files.
 */
namespace Tordatia.SharePoint.Common
{
    public enum DeploymentResourceType
    {
        WebAppSiteMap,
        AdminSiteMap,
        ResourceFile,
        HiveFile
    }
}
