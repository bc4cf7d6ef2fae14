using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace Tordatia.Tests.Installer
{
    /// <summary>
    /// Input for the installer tests in a folder of their own: the registry (Mono's emulation), the service
    /// config, licence files, a stand-in product assembly and an installer helper program that records its calls.
    /// </summary>
    internal static class InstallerTestData
    {
        /// <summary>
        /// Dir ends with "/", so every path below is built by plain concatenation; the GUID gives
        /// each test run a folder of its own.
        /// </summary>
        internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "tordatia-installer-" + Guid.NewGuid().ToString("N")) + "/";
        internal const string ProductVersion = "1.0.6.6";
        internal const string ProductName = "Tordatia.DocumentConverter.WebService";

        static InstallerTestData()
        {
            // Mono reads MONO_REGISTRY_PATH once, at the first use of the registry: set it before that.
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Dir + "registry");

            // The product as ValidateLicense loads it (TempFolder + ProductVersion + "\" + dll): it carries an
            // RSA public key (System.Web's strong-name key) whose private key is nowhere here.
            AssemblyName name = new AssemblyName(ProductName);
            // Only a public key is set and no key pair is given, so the saved assembly carries the
            // key but no signature made with it.
            name.SetPublicKey(typeof(System.Web.HttpUtility).Assembly.GetName().GetPublicKey());
            // With Save access and Dir as the output folder, Save below writes the file into Dir
            // rather than the current folder.
            AssemblyBuilder product = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, Dir);
            product.DefineDynamicModule(ProductName, ProductName + ".dll");
            product.Save(ProductName + ".dll");
            // On a Unix file system the backslash is an ordinary file-name character, so no
            // ProductVersion folder is made: the file sits in Dir under a name that TempFolder +
            // ProductVersion + "\" + dll resolves to.
            File.Move(Dir + ProductName + ".dll", Dir + ProductVersion + "\\" + ProductName + ".dll");

            // Each call of the helper appends its arguments as one line to helper.log, which
            // HelperCalls reads.
            File.WriteAllText(Dir + "helper.sh", "#!/bin/sh\necho \"$@\" >> " + Dir + "helper.log\n");
            // Wait, so the script is executable before any test starts it.
            Process.Start("chmod", "+x " + Dir + "helper.sh").WaitForExit();
        }

        /// <summary>Runs the custom action on a silent session (UILevel=2) with the NAME=VALUE properties.</summary>
        internal static Session Run(Func<Session, ActionResult> action, ActionResult expected, params string[] properties)
        {
            // UILevel goes in first, so a "UILevel=..." property given by a test overrides it.
            Dictionary<string, string> values = new Dictionary<string, string> { { "UILevel", "2" } };
            foreach (string property in properties)
            {
                // Splits at the first '=', so "A=b=c" sets A to "b=c"; a later duplicate name
                // wins, and a property without '=' throws in Substring.
                values[property.Substring(0, property.IndexOf('='))] = property.Substring(property.IndexOf('=') + 1);
            }
            Session session = new Session(values);
            // The session is returned after the check so the test can still read its log and
            // properties.
            Assert.Equal(expected, action(session));
            return session;
        }

        internal static string Log(Session session)
        {
            return string.Join("\n", session.LogLines);
        }

        internal static string Helper
        {
            // Already in NAME=VALUE form, ready to pass to Run.
            get { return "AI_TORDATIA.DOCUMENTCONVERTER.INSTALLER=" + Dir + "helper.sh"; }
        }

        /// <summary>Lines the helper program was called with since the last call.</summary>
        internal static string[] HelperCalls()
        {
            string log = Dir + "helper.log";
            string[] lines = File.Exists(log) ? File.ReadAllLines(log) : new string[0];
            // Deleting the log makes the next call return only newer lines; deleting a file that
            // does not exist does not throw.
            File.Delete(log);
            return lines;
        }

        /// <summary>Writes Tordatia.DocumentConverter.Service.exe.config into a new APPDIR; returns APPDIR.</summary>
        internal static string ServiceConfig(string useNativePrintEngine)
        {
            // A new folder per call keeps configs written by different tests apart.
            string appDir = Dir + Guid.NewGuid().ToString("N") + "/";
            Directory.CreateDirectory(appDir);
            File.WriteAllText(appDir + "Tordatia.DocumentConverter.Service.exe.config",
                "<configuration><appSettings><add key=\"InfoPathConverterFullFidelity.UseNativePrintEngine\" value=\"" + useNativePrintEngine + "\" /></appSettings>" +
                "<system.serviceModel><services><service name=\"S\"><host><baseAddresses><add baseAddress=\"http://localhost:41734/x/\" /></baseAddresses></host></service></services></system.serviceModel></configuration>");
            return appDir;
        }

        /// <summary>A licence file; signed=true adds a well-formed XML signature that no key made.</summary>
        internal static string License(string product, string expires, bool signed)
        {
            // An unsigned licence has no Signature element at all. The signed one has a
            // well-formed shape and a 128-byte signature value, so it fails only when it is
            // checked against a key.
            string signature = !signed ? "" :
                "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignedInfo>" +
                "<CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" />" +
                "<SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha256\" />" +
                "<Reference URI=\"\"><Transforms><Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\" /></Transforms>" +
                "<DigestMethod Algorithm=\"http://www.w3.org/2001/04/xmlenc#sha256\" /><DigestValue>47DEQpj8HBSa+/TImW+5JCeuQeRkm5NMpJWZG3hSuFU=</DigestValue></Reference>" +
                "</SignedInfo><SignatureValue>" + Convert.ToBase64String(new byte[128]) + "</SignatureValue></Signature>";
            return "<License><Product>" + product + "</Product><Licensee>Example Ltd</Licensee><ExpirationDate>" + expires + "</ExpirationDate>" + signature + "</License>";
        }

        internal static string LicenseFile(string xml)
        {
            string path = Dir + Guid.NewGuid().ToString("N") + ".xml";
            File.WriteAllText(path, xml);
            return path;
        }

        /// <summary>Office versions with an install root under HKLM (the Office keys are cleared first).</summary>
        internal static void OfficeInstalled(params string[] versions)
        {
            // throwOnMissingSubKey is false, so clearing also works before any Office key exists;
            // each call starts from exactly the given versions.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Office", false);
            foreach (string version in versions)
            {
                // CreateSubKey also makes every missing key on the path.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Office\" + version + @"\Common\InstallRoot"))
                {
                    key.SetValue("Path", @"C:\Program Files\Microsoft Office\");
                }
            }
        }
    }
}
