/*
 * Tests the installer's custom actions and the licence validator against the inputs they must
 * reject or report. Each custom-action test builds a silent session from NAME=VALUE properties
 * through `Run`, and checks the returned result, the session properties the action set, or the
 * ERROR lines it logged. Temporary files, registry keys and a generated product assembly come from
 * `InstallerTestData`, whose static setup runs before any of these tests touches the registry.
 */
using System.Reflection;
using System.Xml;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Tordatia.DocumentConverter.Installer.CustomActions;
using Tordatia.Licensing.Validator;
using Tordatia.Utilities;
using Xunit;
using static Tordatia.Tests.Installer.InstallerTestData;

namespace Tordatia.Tests.Installer
{
    /// <summary>
    /// The rules and error paths the installer jobs rest on.
    /// </summary>
    public class InstallerRuleTests
    {
        // DOMAIN\user: SilentInstallParametersBecomeInstallerProperties
        [Theory]
        [InlineData("svc-conv@corp.example", "svc-conv", "corp.example")]
        [InlineData("svc-conv", "svc-conv", "")]
        public void UserNameIsSplitIntoUserAndDomain(string userName, string user, string domain)
        {
            Session session = Run(CustomActions.SetEnvironmentVariablesForSilentInstaller, ActionResult.Success, "USERNAME=" + userName);

            Assert.Equal(user, session["USER_NAME"]);
            Assert.Equal(domain, session["DOMAIN_NAME"]);
        }

        /// <summary>
        /// Lowercase "sharepoint" is accepted as a type, because its error names the missing
        /// CONVERSION_SERVER rather than an invalid value; "cloud" and "newest" are rejected
        /// outright.
        /// </summary>
        [Theory]
        [InlineData("INSTALLATION_TYPE=sharepoint", "CONVERSION_SERVER is required when INSTALLATION_TYPE=SharePoint.")]
        [InlineData("INSTALLATION_TYPE=cloud", "Invalid parameter value: INSTALLATION_TYPE=cloud")]
        [InlineData("INFOPATH_CONVERTER=newest", "Invalid parameter value: INFOPATH_CONVERTER=newest")]
        public void BadSilentInstallParameterFails(string parameter, string error)
        {
            Session session = Run(CustomActions.SetEnvironmentVariablesForSilentInstaller, ActionResult.Failure,
                "ProductName=Tordatia PDF Converter for SharePoint", parameter);

            Assert.Contains("ERROR: " + error, Log(session));
        }

        /// <summary>
        /// A network share, a drive letter the test machine is expected not to have, and a path
        /// with no drive each stop the action with its own message.
        /// </summary>
        [Theory]
        [InlineData(@"\\fileserver\apps\Tordatia\", @"Network folder '\\fileserver\apps\Tordatia\' cannot be used to install software.")]
        [InlineData(@"Q:\Tordatia\", @"Invalid Drive 'Q:\'.")]
        [InlineData("/opt/tordatia/", "Invalid TARGETDIR '/opt/tordatia/'.")]
        public void InstallFolderMustBeOnALocalDrive(string targetDir, string error)
        {
            Session session = Run(CustomActions.SetAppDirToTargetDir, ActionResult.Failure, "TARGETDIR=" + targetDir);

            Assert.Contains("ERROR: " + error, Log(session));
        }

        /// <summary>
        /// Each row gives one half of the service account: a password without a user, or a user
        /// without a password.
        /// </summary>
        [Theory]
        [InlineData("USER_PASSWORD2=secret", "USERNAME is required.")]
        [InlineData("USER_NAME=svc-conv", "PASSWORD is required.")]
        public void ServiceAccountNeedsUserAndPassword(string given, string error)
        {
            Session session = Run(CustomActions.ValidateParamsForSilentInstaller, ActionResult.Failure, given);

            Assert.Contains("ERROR: " + error, Log(session));
        }

        // Tampered (Corrupt): LicenseFileIsCheckedAgainstTheProductAndImported; expired: ValidationMapsTheLicenseStatusToItsMessage
        [Theory]
        [InlineData("not a licence", LicenseStatuses.InvalidXML)]
        [InlineData("<Licence><Owner>Example Ltd</Owner></Licence>", LicenseStatuses.Invalid)]
        [InlineData("unsigned", LicenseStatuses.InvalidSignature)]
        [InlineData("other product", LicenseStatuses.InvalidProduct)]
        public void LicenseStatusComesFromTheLicenseXml(string license, LicenseStatuses expected)
        {
            // Two rows are markers swapped for generated licence XML: "unsigned" gets no signature
            // block, and "other product" gets a signature block but names another product; the
            // other rows go to the validator as written.
            switch (license)
            {
                case "unsigned": license = License(ProductName, "2099-12-31", false); break;
                case "other product": license = License("Tordatia.SharePoint.PDFEditorPro", "2099-12-31", true); break;
            }
            // The validator receives the product assembly so the licence can be checked against
            // it.
            Assembly product = Assembly.LoadFile(Dir + ProductVersion + "\\" + ProductName + ".dll");

            Assert.Equal(expected, new LicenseValidator(product, license).Validate().LicenseState);
        }

        [Fact]
        public void MissingLicenseFileIsReported()
        {
            // LICENSE_FILEPATH names a file that is not there; the action still succeeds and
            // reports the problem only through LICENSESTATUS.
            Session session = Run(CustomActions.ValidateLicense, ActionResult.Success, "TempFolder=" + Dir, "ProductVersion=" + ProductVersion, "LICENSE_FILEPATH=" + Dir + "none.xml");

            Assert.Equal("InValidFile", session["LICENSESTATUS"]);
        }

        [Fact]
        public void InfoPathModeChangeIsSavedThenTheServiceRestartNeedsWindows()
        {
            // The config starts with UseNativePrintEngine "False", so reading "True" afterwards
            // proves the action wrote it.
            string appDir = ServiceConfig("False");
            // Failure is expected, yet the config change must already be saved and logged before
            // the action fails.
            Session session = Run(CustomActions.SetInfoPathConversionModeInConfig, ActionResult.Failure, "APPDIR=" + appDir, "USENATIVEPRINTENGINEFORINFOPATH=Yes");

            XmlDocument config = new XmlDocument();
            config.Load(appDir + "Tordatia.DocumentConverter.Service.exe.config");
            Assert.Equal("True", config.SelectSingleNode("//appSettings/add/@value").Value);
            Assert.Contains("Config file updated with UseNativePrintEngine=Yes", Log(session));
        }

        [Fact]
        public void MissingServiceConfigFails()
        {
            // APPDIR points to a folder that does not exist; the failure log must name the config
            // file it looked for.
            Session session = Run(CustomActions.SetServerNameInServiceConfig, ActionResult.Failure, "APPDIR=" + Dir + "none/");

            Assert.Contains("Tordatia.DocumentConverter.Service.exe.config", Log(session));
        }

        /// <summary>
        /// No version at all gives "No" for both properties; version "12.0" counts as installed but
        /// not supported.
        /// </summary>
        [Theory]
        [InlineData(new string[0], "No", "No")]
        [InlineData(new[] { "12.0" }, "Yes", "No")]
        public void OfficeNotFoundOrNotSupported(string[] versions, string installed, string supported)
        {
            // The helper clears the Office keys first, so keys left by another test cannot change
            // the result.
            OfficeInstalled(versions);
            Session session = Run(CustomActions.CheckIfMSOfficeInstalled, ActionResult.Success);

            Assert.Equal(installed, session["ISOFFICEINSTALLED"]);
            Assert.Equal(supported, session["ISOFFICESVERSIONSUPPORTED"]);
        }

        [Fact]
        public void OfficeRunOnceIsReadForTheServiceAccount()
        {
            OfficeInstalled("15.0");
            // The per-user key sits under HKEY_USERS for one SID and uses the version set on the
            // line above.
            using (RegistryKey key = Registry.Users.CreateSubKey(@"S-1-5-21-1000\Software\Microsoft\Office\15.0\Common\General"))
            {
                key.SetValue("ShownFirstRunOptin", 1);
            }

            // Only the SID that has the flag counts as run once; a SID without the key gives
            // false.
            Assert.True(MSOfficeInfo.CheckIfMSOfficeIsRunOnce("S-1-5-21-1000"));
            Assert.False(MSOfficeInfo.CheckIfMSOfficeIsRunOnce("S-1-5-21-1001"));
        }
    }
}
