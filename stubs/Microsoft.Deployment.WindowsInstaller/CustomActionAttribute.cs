// Stand-in for Windows Installer's DTF (Microsoft.Deployment.WindowsInstaller): the real assembly
// only wraps msi.dll, which cannot run here. Marks a method that Windows Installer calls as a custom action.
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }
}
