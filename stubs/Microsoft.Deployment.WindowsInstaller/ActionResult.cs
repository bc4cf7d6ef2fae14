// Stand-in for Windows Installer's DTF (Microsoft.Deployment.WindowsInstaller): what a custom action returns.
namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success = 0,
        Failure = 1603
    }
}
