using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Microsoft.Deployment.WindowsInstaller;
using Tordatia.DocumentConverter.Installer.CustomActions;
using Tordatia.Security;
using Xunit;
using static Tordatia.Tests.Installer.InstallerTestData;

namespace Tordatia.Tests.Installer
{
    /// <summary>
    /// One test per custom action job of the installer, each through CustomActions with the stand-in session.
    /// </summary>
    public class InstallerJobTests
    {
        [Fact]
        public void SilentInstallParametersBecomeInstallerProperties()
        {
            Session session = Run(CustomActions.SetEnvironmentVariablesForSilentInstaller, ActionResult.Success,
                "ProductName=Tordatia PDF Converter for SharePoint", @"USERNAME=CORP\svc-conv", "PASSWORD=secret",
                "INSTALLATION_TYPE=sharepoint", "CONVERSION_SERVER=conv01", "INFOPATH_CONVERTER=latest",
                "GRANT_LOGON_AS_SERVICE=false", "LICENSE_FILE=/tmp/license.xml", @"APPDIR=C:\Tordatia\");

            Assert.Equal("svc-conv", session["USER_NAME"]);
            Assert.Equal("CORP", session["DOMAIN_NAME"]);
            Assert.Equal("secret", session["USER_PASSWORD2"]);
            Assert.Equal(" ", session["PASSWORD"]);
            Assert.Equal("Install_SP", session["INSTALLATIONTYPE"]);
            Assert.Equal("conv01", session["PDFSERVERNAME"]);
            Assert.Equal("Yes", session["USENATIVEPRINTENGINEFORINFOPATH"]);
            Assert.Equal("No", session["GRANTLOGONASASERVICERIGHT"]);
            Assert.Equal("/tmp/license.xml", session["LICENSE_FILEPATH"]);
            Assert.Equal(@"C:\Tordatia\Postscript Printer\ghostpdf.inf", session["PRINTER_INF_PATH"]);
        }

        [Fact]
        public void InstallFolderAndEarlyProperties()
        {
            // www.google.com is 127.0.0.1 here (.ci/run): no internet
            Session session = Run(CustomActions.SetAppDirToTargetDir, ActionResult.Success,
                "TARGETDIR=", "ProductName=Tordatia PDF Converter for SharePoint", "INSTALLATION_TYPE=Service", "INSTALL_GHOSTSCRIPT=true");

            Assert.Equal("Install_PDF", session["INSTALLATIONTYPE"]);
            Assert.Equal("Yes", session["INSTALLGHOSTSCRIPT"]);
            Assert.Equal("No", session["ISINTERNETAVAILABLE"]);
            Assert.Contains("No internet connection detected.", Log(session));
        }

        [Fact]
        public void ValidationMapsTheLicenseStatusToItsMessage()
        {
            // Install_SP of the service product skips the account and SharePoint checks and reaches the licence
            Session session = Run(CustomActions.ValidateParamsForSilentInstaller, ActionResult.Failure, Helper,
                "ProductName=Tordatia Document Converter", "INSTALLATIONTYPE=Install_SP", "TempFolder=" + Dir, "ProductVersion=" + ProductVersion,
                "LICENSE_FILEPATH=" + LicenseFile(License(ProductName, "2020-01-31", true)));

            Assert.Equal("Expired", session["LICENSESTATUS"]);
            Assert.Equal("No", session["PDFSERVICEINSTALLED"]);
            Assert.Contains("ERROR: The specified license file has expired", Log(session));
        }

        [Fact]
        public void EncryptedPasswordIsReadableOnThisMachineOnly()
        {
            // CheckIfUserExists itself needs System.DirectoryServices.AccountManagement (not in Mono); the
            // encrypted password it hands on is DPAPI with machine scope, so the service installer can read it.
            string encrypted = new SimpleCryptoHelper().Encrypt("secret");

            Assert.NotEqual("secret", encrypted);
            byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.LocalMachine);
            Assert.Equal("secret", Encoding.UTF8.GetString(plain));
        }

        [Fact]
        public void ServiceConfigGetsServerNameAndInfoPathMode()
        {
            string appDir = ServiceConfig("True");
            Run(CustomActions.SetServerNameInServiceConfig, ActionResult.Success, "APPDIR=" + appDir);
            // The value is already True: nothing to change, so no service restart
            Run(CustomActions.SetInfoPathConversionModeInConfig, ActionResult.Success, "APPDIR=" + appDir, "USENATIVEPRINTENGINEFORINFOPATH=Yes");

            XmlDocument config = new XmlDocument();
            config.Load(appDir + "Tordatia.DocumentConverter.Service.exe.config");
            string baseAddress = config.SelectSingleNode("//baseAddresses/add/@baseAddress").Value;
            Assert.StartsWith("http://" + Environment.MachineName, baseAddress, StringComparison.OrdinalIgnoreCase);
            Assert.EndsWith(":41734/Tordatia.DocumentConverter.WebService/", baseAddress);
            Assert.Equal("True", config.SelectSingleNode("//appSettings/add/@value").Value);
        }

        [Fact]
        public void LicenseFileIsCheckedAgainstTheProductAndImported()
        {
            HelperCalls();
            string license = LicenseFile(License(ProductName, "2099-12-31", true));
            Session session = Run(CustomActions.ValidateLicense, ActionResult.Success,
                "TempFolder=" + Dir, "ProductVersion=" + ProductVersion, "LICENSE_FILEPATH=" + license);
            Run(CustomActions.ImportLicense, ActionResult.Success, "AI_TORDATIA.DOCUMENTCONVERTER.INSTALL_4=" + Dir + "helper.sh", "LICENSE_FILEPATH=" + license);

            // The signature was not made with the product's key: the licence counts as modified
            Assert.Equal("Corrupt", session["LICENSESTATUS"]);
            Assert.Equal(new[] { "ImportLicense " + license }, HelperCalls());
        }

        [Fact]
        public void OfficeIsDetectedFromTheRegistry()
        {
            HelperCalls();
            OfficeInstalled("16.0");
            Session session = Run(CustomActions.CheckIfMSOfficeInstalled, ActionResult.Success, Helper);

            Assert.Equal("Yes", session["ISOFFICEINSTALLED"]);
            Assert.Equal("Yes", session["ISOFFICESVERSIONSUPPORTED"]);
            Assert.Equal(new[] { "CheckIfCTROfficeIsInstalled " }, HelperCalls());
        }

        [Fact]
        public void PrinterStepsReachTheWindowsSpooler()
        {
            Session session = Run(CustomActions.UninstallPostscriptPrinter, ActionResult.Success, "PRINTER_NAME=Tordatia PDF");

            // winspool.drv is Windows itself: Mono's DllNotFoundException is caught and logged
            Assert.Contains("Custom Action UninstallPostscriptPrinter returned an exception.", Log(session));
            Assert.Contains("winspool.drv", Log(session));
        }

        [Fact]
        public void ServiceChecksAnswerNoWithoutTheServiceControlManager()
        {
            Session session = Run(CustomActions.CheckIfSharePointTimerServiceRunning, ActionResult.Success, "SP2013VERSION=15.0.4569.1000");

            Assert.Equal("No", session["SPTIMERSERVICERUNNING"]);
            Assert.Contains("Custom Action CheckIfSharePointTimerServiceRunning returned an exception.", Log(session));
        }

        [Fact]
        public void HelperProgramInstallsTheWspOfTheSharePointVersion()
        {
            HelperCalls();
            Run(CustomActions.InstallPDFConverterWSP, ActionResult.Success, Helper, "SP2013VERSION=15.0",
                "AI_TORDATIA.PDFCONVERTER.SP2013.WSP=/tmp/tordatia.pdfconverter.sp2013-2016.wsp");
            Run(CustomActions.UninstallLicenseWSP, ActionResult.Success, Helper, "SP2019VERSION=Installed");

            Assert.Equal(new[] { "InstallWSP /tmp/tordatia.pdfconverter.sp2013-2016.wsp", "GetCentralAdminUrl ", "UninstallWSP tordatia.licensing.sp2013-2019.wsp" }, HelperCalls());
        }

        [Fact]
        public void SystemProfileDesktopFoldersAreCreated()
        {
            string windowsFolder = Dir + "Windows";
            Run(CustomActions.InstallCPUSpecificDependencies, ActionResult.Success, "VersionNT=603", "VersionNT64=603", "WindowsFolder=" + windowsFolder);

            Assert.True(Directory.Exists(windowsFolder + @"\Sysnative\config\systemprofile\Desktop"));
            Assert.True(Directory.Exists(windowsFolder + @"\SysWOW64\config\systemprofile\Desktop"));
        }

        [Fact]
        public void SilentInstallLogsInsteadOfShowingMessages()
        {
            Session session = Run(CustomActions.UninstallPDFConverterWSP, ActionResult.Success, "AI_TORDATIA.DOCUMENTCONVERTER.INSTALLER=" + Dir + "missing.exe", "SP2010VERSION=14.0");

            Assert.Contains("An error occurred in \"UninstallWSP\" action.", Log(session));
            Assert.Contains("ProcessUninstallWSPError", Log(session));
        }
    }
}
