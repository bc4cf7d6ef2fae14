/*
 * Windows Installer custom actions that install and remove a document conversion service, its
 * PostScript file printer, its firewall rules and its SharePoint solution packages, and that
 * validate the parameters of a silent install. Each entry point reads and writes session
 * properties, and the check actions report through those properties, so callers test a property
 * after the call rather than the returned result. Work that needs another process goes through
 * callExternalAction, which starts a helper executable and exchanges data through machine-scope
 * environment variables that callers clear first and read afterwards. Dialogs appear only when
 * UILevel is not 2, and log entries go through Log, which adds a time of day.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Collections.Generic;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using System.IO;
using System.Threading;
using Tordatia.Win32.PInvoke;
using System.ComponentModel;
using Tordatia.Security;
using System.Text;
using System.Net;
using Tordatia.Printing;
using Tordatia.Utilities;
using System.DirectoryServices.AccountManagement;
using System.Drawing;
using System.Net.NetworkInformation;
using Tordatia.Licensing.Validator;
using System.Reflection;

namespace Tordatia.DocumentConverter.Installer.CustomActions
{
    /// <summary>
    /// Has only static members and no fields. State between custom actions therefore lives in
    /// session properties and machine-scope environment variables: a property one action writes,
    /// such as ISSPADMIN or PDFSERVERNAME, is what a later action reads. The order in which the
    /// installer runs the actions is part of their contract.
    /// </summary>
    public class CustomActions
    {
        #region Constants
        /// <summary>
        /// Millisecond timeouts for callExternalAction's wait on the helper process. 360000 is six
        /// minutes, used for installing a package or disabling web application features, and 960000
        /// is sixteen minutes, used for removing a package. When a wait runs out the helper is not
        /// stopped; the call is reported as an error instead.
        /// </summary>
        private const int INSTALL_WSP_TIMEOUT = 360000;
        private const int UNINSTALL_WSP_TIMEOUT = 960000;
        private const int DISABLE_WEBAPPS_FEATURES_TIMEOUT = 360000;

        /// <summary>
        /// Action names handed to the helper executable. callExternalAction also compares the
        /// action with UNINSTALL_WSP_ACTION to choose the retract-by-hand message over the generic
        /// error dialog.
        /// </summary>
        private const string INSTALL_WSP_ACTION = "InstallWSP";
        private const string UNINSTALL_WSP_ACTION = "UninstallWSP";
        /// <summary>
        /// Selects which of the three solution packages GetWSPPath and GetWSPName return for the
        /// detected SharePoint version.
        /// </summary>
        private enum WSPType
        {
            PDFConverter,
            License,
            WorkflowManager
        }
        #endregion

        /// <summary>
        /// Runs the farm administrator check and blocks an interactive uninstall when it reports
        /// No. In a silent uninstall (UILevel 2, the Windows Installer level with no user
        /// interface) the check still runs but never stops removal. Any exception is logged and
        /// treated as success, so a failing check cannot block uninstalling.
        /// </summary>
        [CustomAction]
        public static ActionResult AbortUninstallIfNotSPAdmin(Session session)
        {
            try
            {
                SharePointAdminAccessCheck(session);
                // SharePointAdminAccessCheck updates ISSPADMIN only when its helper call and
                // boolean conversion succeed. If either throws, the property keeps whatever it
                // held before, for example the value SetAdmin stored.
                if (session["ISSPADMIN"] == "No" && session["UILevel"] != "2")
                {
                    ShowMessageBox("The user does not have the privileges to uninstall SharePoint solutions.\r\n\r\nPlease make sure that the user is a SharePoint Farm Administrator and is a member of the db_owner fixed database role for the SharePoint Configuration Database.\r\n\r\nThe uninstall process will be aborted.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return ActionResult.Failure;
                }
            }
            catch (Exception e)
            {
                Log(session, "Custom action AbortUninstallIfNotSPAdmin encountered an error.");
                Log(session, e.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Copies the IsSPAdmin machine variable, which SharePointAdminAccessCheck presets and its
        /// helper may overwrite, into ISSPADMIN. Convert.ToBoolean accepts only true or false in
        /// any case, and null gives false. Any other text, including an empty string, throws and
        /// lands in the catch, which also yields No.
        /// </summary>
        [CustomAction]
        public static ActionResult SetAdmin(Session session)
        {
            try
            {
                if (Convert.ToBoolean(Environment.GetEnvironmentVariable("IsSPAdmin", EnvironmentVariableTarget.Machine)))
                {
                    session["ISSPADMIN"] = "Yes";
                }
                else
                {
                    session["ISSPADMIN"] = "No";
                }
            }
            catch (Exception ex)
            {
                session["ISSPADMIN"] = "No";
                Log(session, "Custom Action SetAdmin returned an exception.");
                Log(session, ex.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Judges connectivity by opening a read stream to one fixed public web site and disposing
        /// it at once. Any exception, whether from name resolution, a proxy, TLS or a timeout,
        /// yields No. The result goes only into ISINTERNETAVAILABLE and Success is returned either
        /// way, so callers read the property and not the return value.
        /// </summary>
        [CustomAction]
        public static ActionResult IsInternetAvailable(Session session)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // Only opening the stream is tested; nothing is read from it before the using
                    // block closes it.
                    using (client.OpenRead("https://www.google.com"))
                    {
                        Log(session, "Internet is available.");
                        session["ISINTERNETAVAILABLE"] = "Yes";
                    }
                }
            }
            catch
            {
                Log(session, "Internet is not available.");
                session["ISINTERNETAVAILABLE"] = "No";
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Publishes the PDFSERVERNAME property as a machine-scope environment variable of the same
        /// name. Failure is returned only when writing the variable throws, for example when the
        /// process lacks rights to the machine environment.
        /// </summary>
        [CustomAction]
        public static ActionResult FetchPDFServerName(Session session)
        {
            ActionResult result = ActionResult.Success;

            try
            {
                string pdfServerName = session["PDFSERVERNAME"];
                Environment.SetEnvironmentVariable("PDFSERVERNAME", pdfServerName, EnvironmentVariableTarget.Machine);
            }
            catch (Exception e)
            {
                result = ActionResult.Failure;
                Log(session, "Custom Action FetchPDFServerName returned an exception.");
                Log(session, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Works in two guarded phases. The first copies TARGETDIR into APPDIR and rejects it with
        /// Failure when it is a UNC path, lacks a drive-rooted form, or names a drive that does not
        /// exist; an empty TARGETDIR skips these checks. The second phase normalizes silent-install
        /// switches and probes the internet, and its errors are only logged.
        /// </summary>
        [CustomAction]
        public static ActionResult SetAppDirToTargetDir(Session session)
        {
            try
            {
                session["APPDIR"] = session["TARGETDIR"];
                if (!String.IsNullOrEmpty(session["APPDIR"]))
                {
                    if (session["APPDIR"].StartsWith("\\\\"))
                    {
                        throw new Exception(String.Format("Network folder '{0}' cannot be used to install software.", session["APPDIR"]));
                    }
                    // A path such as D:\Apps\ passes this test, and its first character builds D:\
                    // for the existence check. A relative path such as Apps\Tool has no
                    // colon-backslash and is rejected with the invalid TARGETDIR message.
                    if (session["APPDIR"].Contains(":\\"))
                    {
                        string drive = session["APPDIR"].Substring(0, 1) + ":\\";
                        if (!Directory.Exists(drive))
                        {
                            throw new Exception(String.Format("Invalid Drive '{0}'.", drive));
                        }
                    }
                    else
                    {
                        throw new Exception(String.Format("Invalid TARGETDIR '{0}'.", session["APPDIR"]));
                    }
                }
            }
            catch (Exception e)
            {
                Log(session, "Custom Action SetAppDirToTargetDir returned an exception.");
                Log(session, "ERROR: " + e.Message);
                return ActionResult.Failure;
            }

            try
            {
                // Only the value true, ignoring case and surrounding spaces, sets
                // INSTALLGHOSTSCRIPT to Yes; anything else, including an empty value, gives No.
                // SetEnvironmentVariablesForSilentInstaller repeats the same mapping.
                if (string.Compare(session["INSTALL_GHOSTSCRIPT"].Trim(), "true", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    session["INSTALLGHOSTSCRIPT"] = "Yes";
                }
                else
                {
                    session["INSTALLGHOSTSCRIPT"] = "No";
                }

                // Maps INSTALLATION_TYPE onto INSTALLATIONTYPE only for the SharePoint edition's
                // product name: all, service and sharepoint become Install_All, Install_PDF and
                // Install_SP. Unlike the copy in SetEnvironmentVariablesForSilentInstaller,
                // unknown values are ignored here and not rejected, and CONVERSION_SERVER is not
                // required.
                if (session["ProductName"] == "Tordatia PDF Converter for SharePoint")
                {
                    if (!String.IsNullOrEmpty(session["INSTALLATION_TYPE"]))
                    {
                        string installationType = session["INSTALLATION_TYPE"];
                        if (string.Compare(installationType.Trim(), "all", StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            session["INSTALLATIONTYPE"] = "Install_All";
                        }
                        else if (string.Compare(installationType.Trim(), "service", StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            session["INSTALLATIONTYPE"] = "Install_PDF";
                        }
                        else if (string.Compare(installationType.Trim(), "sharepoint", StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            session["INSTALLATIONTYPE"] = "Install_SP";
                        }
                    }
                }

                // The probe's return value is ignored. Only ISINTERNETAVAILABLE matters, and a
                // missing connection is logged without stopping setup.
                IsInternetAvailable(session);
                if (session["ISINTERNETAVAILABLE"] == "No")
                {
                    Log(session, "No internet connection detected.");
                }
            }
            catch (Exception ex)
            {
                Log(session, "Custom Action SetEnvironmentVariablesForSilentInstallerPre returned an exception.");
                Log(session, "ERROR: " + ex.Message);
            }


            return ActionResult.Success;
        }

        /// <summary>
        /// Translates the public command-line properties of a silent install into the internal
        /// properties the rest of setup reads, and derives the printer and PostScript paths. It
        /// must run before ValidateParamsForSilentInstaller, which checks USER_NAME,
        /// USER_PASSWORD2, INSTALLATIONTYPE and LICENSE_FILEPATH as produced here. An invalid
        /// INSTALLATION_TYPE or INFOPATH_CONVERTER, or a SharePoint-only install without
        /// CONVERSION_SERVER, throws; the message is logged and shown through ProcessException, and
        /// Failure is returned.
        /// </summary>
        [CustomAction]
        public static ActionResult SetEnvironmentVariablesForSilentInstaller(Session session)
        {
            try
            {
                // Both paths are plain concatenations, so APPDIR and TempFolder must end with a
                // backslash. An APPDIR of C:\App\ gives C:\App\Postscript Printer\ followed by the
                // INF file name.
                session["PRINTER_INF_PATH"] = session["APPDIR"] + "Postscript Printer\\ghostpdf.inf";
                session["POSTSCRIPT_OUTPUT_PATH"] = session["TempFolder"] + "tordatia.ps";
                // Disabling the loopback check is opt-out: only the value false yields No, and any
                // other value, including an empty one, yields Yes.
                if (string.Compare(session["DISABLE_LOOPBACK"].Trim(), "false", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    session["DISABLELOOPBACKCHECK"] = "No";
                }
                else
                {
                    session["DISABLELOOPBACKCHECK"] = "Yes";
                }

                // LOOPBACKDISABLED overrides the switch above. When it is empty or #1,
                // DISABLELOOPBACKCHECK is forced to Yes even if DISABLE_LOOPBACK was false. Only a
                // non-empty value other than #1 lets an earlier No stand.
                if (String.IsNullOrEmpty(session["LOOPBACKDISABLED"]) || (!String.IsNullOrEmpty(session["LOOPBACKDISABLED"]) && session["LOOPBACKDISABLED"] == "#1") || String.IsNullOrEmpty(session["LOOPBACKDISABLED"]))
                {
                    session["DISABLELOOPBACKCHECK"] = "Yes";
                }

                // For USER_NAME and DOMAIN_NAME
                if (!String.IsNullOrEmpty(session["USERNAME"]) && session["USER_NAME"] != "n.a.")
                {
                    string userName = session["USERNAME"];
                    string domainName = string.Empty;

                    // Let's use UPN or NETBIOS
                    // https://msdn.microsoft.com/en-us/library/windows/desktop/aa380525.aspx
                    string[] userNameParts = userName.Split('@');
                    if (userNameParts.Length == 2)
                    {
                        userName = userNameParts[0];
                        domainName = userNameParts[1];
                    }
                    else
                    {
                        userNameParts = userName.Split('\\');
                        if (userNameParts.Length == 2)
                        {
                            userName = userNameParts[1];
                            domainName = userNameParts[0];
                        }
                    }
                    session["USER_NAME"] = userName;
                    session["DOMAIN_NAME"] = domainName;
                }

                // The password moves to USER_PASSWORD2, which CheckIfUserExists consumes and then
                // empties. PASSWORD is overwritten with a single space, so the entered value no
                // longer sits under the public property name.
                if (!String.IsNullOrEmpty(session["PASSWORD"]))
                {
                    session["USER_PASSWORD2"] = session["PASSWORD"];
                    session["PASSWORD"] = " ";
                }

                // Granting the logon-as-a-service right is also opt-out: only false gives No.
                // CheckIfUserExists reads the resulting flag and grants the right only after the
                // directory lookup found the account.
                if (string.Compare(session["GRANT_LOGON_AS_SERVICE"].Trim(), "false", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    session["GRANTLOGONASASERVICERIGHT"] = "No";
                }
                else
                {
                    session["GRANTLOGONASASERVICERIGHT"] = "Yes";
                }

                // Stricter copy of the mapping in SetAppDirToTargetDir. Here an unrecognized
                // INSTALLATION_TYPE throws, and the sharepoint type needs CONVERSION_SERVER, which
                // becomes PDFSERVERNAME so that CheckIfServiceExists queries that machine. An
                // empty INSTALLATION_TYPE leaves INSTALLATIONTYPE alone, and
                // ValidateParamsForSilentInstaller then defaults it to Install_All.
                if (session["ProductName"] == "Tordatia PDF Converter for SharePoint")
                {
                    if (!String.IsNullOrEmpty(session["INSTALLATION_TYPE"]))
                    {
                        string installationType = session["INSTALLATION_TYPE"];
                        if (string.Compare(installationType.Trim(), "all", StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            session["INSTALLATIONTYPE"] = "Install_All";
                        }
                        else if (string.Compare(installationType.Trim(), "service", StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            session["INSTALLATIONTYPE"] = "Install_PDF";
                        }
                        else if (string.Compare(installationType.Trim(), "sharepoint", StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            session["INSTALLATIONTYPE"] = "Install_SP";
                            if (String.IsNullOrEmpty(session["CONVERSION_SERVER"]))
                            {
                                throw new Exception("CONVERSION_SERVER is required when INSTALLATION_TYPE=SharePoint.");
                            }
                            session["PDFSERVERNAME"] = session["CONVERSION_SERVER"];
                        }
                        else
                        {
                            throw new Exception(String.Format("Invalid parameter value: {0}={1}", "INSTALLATION_TYPE", installationType));
                        }
                    }
                }

                // Opening the inbound firewall port is opt-out, because only false gives No.
                // INSTALL_GHOSTSCRIPT and INSTALL_PRINTER_DRIVER below are opt-in and need the
                // value true.
                if (string.Compare(session["OPEN_INBOUND_PORT_ON_FIREWALL"].Trim(), "false", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    session["OPENINBOUNDPORTONFIREWALL"] = "No";
                }
                else
                {
                    session["OPENINBOUNDPORTONFIREWALL"] = "Yes";
                }

                if (string.Compare(session["INSTALL_GHOSTSCRIPT"].Trim(), "true", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    session["INSTALLGHOSTSCRIPT"] = "Yes";
                }
                else
                {
                    session["INSTALLGHOSTSCRIPT"] = "No";
                }

                // latest sets USENATIVEPRINTENGINEFORINFOPATH to Yes and legacy sets it to No,
                // ignoring case and spaces; any other non-empty value throws. An empty value
                // leaves the property unset, and ValidateParamsForSilentInstaller later fills in
                // No.
                if (!String.IsNullOrEmpty(session["INFOPATH_CONVERTER"]))
                {
                    string infopathConverter = session["INFOPATH_CONVERTER"];
                    if (string.Compare(infopathConverter.Trim(), "latest", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        session["USENATIVEPRINTENGINEFORINFOPATH"] = "Yes";
                    }
                    else if (string.Compare(infopathConverter.Trim(), "legacy", StringComparison.InvariantCultureIgnoreCase) == 0)
                    {
                        session["USENATIVEPRINTENGINEFORINFOPATH"] = "No";
                    }
                    else
                    {
                        throw new Exception(String.Format("Invalid parameter value: {0}={1}", "INFOPATH_CONVERTER", infopathConverter));
                    }
                }

                if (string.Compare(session["INSTALL_PRINTER_DRIVER"].Trim(), "true", StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    session["INSTALLPRINTERDRIVER"] = "Yes";
                }
                else
                {
                    session["INSTALLPRINTERDRIVER"] = "No";
                }

                // License
                session["LICENSE_FILEPATH"] = session["LICENSE_FILE"];


                return ActionResult.Success;
            }
            catch (Exception e)
            {
                Log(session, "Custom Action Validate parameters returned an exception.");
                Log(session, "ERROR: " + e.Message);

                ProcessException(session, "SetEnvironmentVariablesForSilentInstaller", e.Message);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Checks the prerequisites of a silent install in a fixed order and stops at the first
        /// failing one by throwing an exception whose message becomes the logged and displayed
        /// error. Several checks are other custom actions called directly. These report through
        /// session properties, so the code tests the relevant property after each call rather than
        /// its return value.
        /// </summary>
        [CustomAction]
        public static ActionResult ValidateParamsForSilentInstaller(Session session)
        {
            try
            {
                // Service credentials are needed whenever the service itself is installed, that is
                // for any type other than Install_SP, including an empty INSTALLATIONTYPE for the
                // other product. These tests come before CheckIfUserExists, which empties
                // USER_PASSWORD2, so running this action a second time in one session stops here.
                if (session["INSTALLATIONTYPE"] != "Install_SP")
                {
                    if (String.IsNullOrEmpty(session["USER_NAME"]) || session["USER_NAME"] == "n.a.")
                    {
                        throw new Exception("USERNAME is required.");
                    }
                    if (String.IsNullOrEmpty(session["USER_PASSWORD2"]))
                    {
                        throw new Exception("PASSWORD is required.");
                    }
                }

                if (String.IsNullOrEmpty(session["USENATIVEPRINTENGINEFORINFOPATH"]))
                {
                    session["USENATIVEPRINTENGINEFORINFOPATH"] = "No";
                }

                // INSTALLERINSTALLED holds whatever the helper wrote to the InstallerInstalled
                // variable. Only the exact value Yes blocks setup; an empty value or an error,
                // which sets No, lets it continue.
                CheckIfInstallerIsInstalled(session);
                if (session["INSTALLERINSTALLED"] == "Yes")
                {
                    throw new Exception("A version of this software is already installed. Please uninstall it and try again.");
                }

                // For the SharePoint edition, an empty INSTALLATIONTYPE defaults to Install_All.
                // Any type that deploys solutions needs at least one SPxxxxVERSION property to be
                // set, or setup stops with the not-installed message.
                if (session["ProductName"] == "Tordatia PDF Converter for SharePoint")
                {
                    if (String.IsNullOrEmpty(session["INSTALLATIONTYPE"]))
                    {
                        //default
                        session["INSTALLATIONTYPE"] = "Install_All";
                    }
                    if (session["INSTALLATIONTYPE"] == "Install_All" || session["INSTALLATIONTYPE"] == "Install_SP")
                    {
                        if (String.IsNullOrEmpty(session["SP2007VERSION"])
                            && String.IsNullOrEmpty(session["SP2010VERSION"])
                            && String.IsNullOrEmpty(session["SP2013VERSION"])
                            && String.IsNullOrEmpty(session["SP2016VERSION"])
                            && String.IsNullOrEmpty(session["SP2019VERSION"])
                            )
                        {
                            throw new Exception("SharePoint is not installed on the server.");
                        }
                    }
                    // Install_All and Install_PDF look for a local service to detect an old
                    // install. Install_SP instead probes the service on PDFSERVERNAME and only
                    // logs when it is not running, so a SharePoint-only install can go ahead
                    // without reaching the conversion server.
                    if (session["INSTALLATIONTYPE"] != "Install_SP")
                    {
                        CheckIfServiceIsInstalled(session);
                    }

                    if (session["INSTALLATIONTYPE"] == "Install_SP")
                    {
                        CheckIfServiceExists(session);
                        if (session["PDFSERVICERUNNING"] == "No")
                        {
                            Log(session, "The Tordatia PDF Converter Service does not appear to be running on the server or you do not have permissions to access the machine running the service.");
                        }
                    }
                }
                else
                {
                    CheckIfServiceIsInstalled(session);
                }

                // PDFSERVICEINSTALLED is written only by CheckIfServiceIsInstalled, which the
                // Install_SP path does not call. For that path this test sees whatever value the
                // property already had.
                if (session["PDFSERVICEINSTALLED"] == "Yes")
                {
                    throw new Exception("An old version of the The Tordatia Document Converter appears to be installed on this system. Please uninstall it and re-run setup.");
                }

                if (session["INSTALLATIONTYPE"] != "Install_SP")
                {
                    // The user check fails when CheckIfUserExists recorded an error or could not
                    // log the account on. The ISLOCALADMIN value tested below is the one
                    // CheckIfUserExists set from the account's own logon token.
                    CheckIfUserExists(session);
                    if (!String.IsNullOrEmpty(session["USER_VALIDATION_ERROR"]) || session["AI_USER_EXISTS"] == "No")
                    {
                        throw new Exception("Incorrect user name or password, please try again.");
                    }

                    CheckIfServiceAccountIsLocalAdmin(session);
                    if (session["ISLOCALADMIN"] == "No")
                    {
                        throw new Exception("Specified user is not a local administrator.");
                    }

                    IsInternetAvailable(session);
                    if (session["ISINTERNETAVAILABLE"] == "No")
                    {
                        Log(session, "No internet connection detected.");
                    }
                }

                // Only if the INSTALLATIONTYPE <> Install_PDF
                if (session["ProductName"] == "Tordatia PDF Converter for SharePoint" && session["INSTALLATIONTYPE"] != "Install_PDF")
                {
                    // Skipped for Install_PDF. Deployment needs farm administrator rights, no
                    // earlier solution packages in the farm, and a running timer service. The
                    // first two answers come from the helper executable. The timer check may first
                    // offer the user to start the service before SPTIMERSERVICERUNNING is read.
                    SharePointAdminAccessCheck(session);
                    if (session["ISSPADMIN"] == "No")
                    {
                        throw new Exception("The user does not have the privileges to deploy SharePoint solutions.\r\n\r\nPlease make sure that the user is a SharePoint Farm Administrator and is a member of the db_owner fixed database role for the SharePoint Configuration Database.");
                    }
                    DetectAlreadyExistingWSP(session);
                    if (session["WSPALREADYEXISTS"] == "Yes")
                    {
                        throw new Exception("The PDF Converter or License Manager SharePoint solutions appear to be already installed on the local SharePoint farm. Please uninstall them first and re-run setup.");
                    }
                    CheckIfSharePointTimerServiceRunning(session);
                    if (session["SPTIMERSERVICERUNNING"] == "No")
                    {
                        throw new Exception("The SharePoint Timer Service is not running.");
                    }
                }

                // LICENSE_FILEPATH is a straight copy of LICENSE_FILE, so leaving LICENSE_FILE out
                // skips every license check. A Valid status, or an empty one left by a state
                // ValidateLicense does not list, matches none of the branches below and lets setup
                // continue. An exception inside ValidateLicense becomes Corrupt.
                if (!String.IsNullOrEmpty(session["LICENSE_FILEPATH"]))
                {
                    ValidateLicense(session);
                    if (session["LICENSESTATUS"] == "Corrupt")
                    {
                        throw new Exception("The specified license file has been modified or is corrupt. Please contact support@vendor.example.");
                    }
                    else if (session["LICENSESTATUS"] == "Expired")
                    {
                        throw new Exception("The specified license file has expired and cannot be used with this release of the software. Please contact support@vendor.example if you have any questions.");
                    }
                    else if (session["LICENSESTATUS"] == "InvalidProduct")
                    {
                        throw new Exception("The specified license file is for a different product. Please contact support@vendor.example if you have any questions.");
                    }
                    else if (session["LICENSESTATUS"] == "InValid")
                    {
                        throw new Exception("The specified license file is Invalid. Please contact support@vendor.example.");
                    }
                    else if (session["LICENSESTATUS"] == "InValidFile")
                    {
                        throw new Exception("The specified license file does not exist. Please contact support@vendor.example if you have any questions.");
                    }
                }

                return ActionResult.Success;
            }
            catch (Exception e)
            {
                Log(session, "Custom Action Validate parameters returned an exception.");
                Log(session, "ERROR: " + e.Message);

                ProcessException(session, "ValidateParamsForSilentInstaller", e.Message);
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Validates the service account from USER_NAME, DOMAIN_NAME and USER_PASSWORD2 in two
        /// steps: a directory lookup shows that the account exists, then a network logon proves the
        /// password. It records AI_USER_EXISTS, AI_USER_VALID_PASSWORD and ISLOCALADMIN, stores an
        /// encrypted password in ENCRYPTED_PASSWORD, and may grant the logon-as-a-service right.
        /// Errors go into USER_VALIDATION_ERROR, and the return value stays Success.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckIfUserExists(Session session)
        {
            // Cleared first, so that a message left by an earlier run does not make
            // ValidateParamsForSilentInstaller reject credentials that now validate.
            session["USER_VALIDATION_ERROR"] = "";
            try
            {
                string username, domain, password, setLogonAsAService;
                username = session["USER_NAME"];
                domain = session["DOMAIN_NAME"];
                password = session["USER_PASSWORD2"];
                setLogonAsAService = session["GRANTLOGONASASERVICERIGHT"];

                // The encrypted copy is produced before the user name is checked, so
                // ENCRYPTED_PASSWORD is written even when no user name was given.
                SimpleCryptoHelper encrypt = new SimpleCryptoHelper();
                string encrypted_password = encrypt.Encrypt(password.ToString());
                session["ENCRYPTED_PASSWORD"] = encrypted_password;

                if (!String.IsNullOrEmpty(username))
                {

                    // Makes sure the RegisteredOwner and RegisteredOrganization values exist under
                    // the 32-bit view of the CurrentVersion key, adding empty strings where they
                    // are missing and leaving present values alone. A missing key is skipped, and
                    // any error here is only logged, so user validation still runs.
                    try
                    {
                        // For x64 specify WOW6432Node to get at the 32bit registry
                        RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion", true);
                        if (key != null)
                        {
                            if (key.GetValue("RegisteredOwner") == null)
                            {
                                key.SetValue("RegisteredOwner", "");
                            }
                            if (key.GetValue("RegisteredOrganization") == null)
                            {
                                key.SetValue("RegisteredOrganization", "");
                            }

                            key.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        Log(session, "Custom Action UpdateRegistryKeys returned an exception.");
                        Log(session, e.ToString());
                    }

                    // Validate User
                    bool validUser = false;
                    // With a domain, the lookup runs against that domain. Without one, it searches
                    // the local machine's accounts by SAM account name.
                    if (!String.IsNullOrEmpty(domain))
                    {
                        validUser = ValidateUser(session, ContextType.Domain, username, domain);
                    }
                    else
                    {
                        validUser = ValidateUser(session, ContextType.Machine, username, Environment.MachineName);
                    }

                    // The network logon checks the password; an empty domain becomes the dot that
                    // names the local account database. Only a successful logon sets
                    // AI_USER_EXISTS and AI_USER_VALID_PASSWORD to Yes, so a wrong password
                    // reports the same No as a missing account.
                    if (validUser)
                    {
                        IntPtr hToken = IntPtr.Zero;
                        if (Advapi32.LogonUser(username, ((String.IsNullOrEmpty(domain)) ? "." : domain), password, LogonTypes.Network, LogonProviders.Default, ref hToken))
                        {
                            bool isLocalAdmin = false;
                            try
                            {
                                // Administrator membership is read from the service account's own
                                // logon token, not from the installing user. A failure while
                                // reading it counts as not an admin. The token handle is closed
                                // afterwards in both cases.
                                isLocalAdmin = new WindowsPrincipal(new WindowsIdentity(hToken)).IsInRole(WindowsBuiltInRole.Administrator);
                                if (isLocalAdmin)
                                {
                                    Log(session, String.Format("User '{0}' is a local admin.'", username));
                                }
                                else
                                {
                                    Log(session, String.Format("User '{0}' is not a local admin.'", username));
                                }
                            }
                            catch (Exception ex)
                            {
                                Log(session, "External action CheckIfServiceAccountIsLocalAdmin returned an exception.");
                                Log(session, ex.Message);
                                isLocalAdmin = false;
                            }
                            session["ISLOCALADMIN"] = isLocalAdmin ? "Yes" : "No";
                            Kernel32.CloseHandle(hToken);

                            session["AI_USER_EXISTS"] = "Yes";
                            session["AI_USER_VALID_PASSWORD"] = "Yes";
                        }
                        else
                        {
                            session["AI_USER_EXISTS"] = "No";
                        }
                        // The right is granted only when the flag is exactly Yes and the directory
                        // lookup found the account. An exception from the grant falls to the outer
                        // catch, which sets AI_USER_EXISTS to No and fills USER_VALIDATION_ERROR.
                        if (setLogonAsAService.Equals("Yes"))
                            grantLogOnAsAServiceRight(username);
                    }
                    else
                    {
                        session["AI_USER_EXISTS"] = "No";
                    }
                }
                else
                {
                    session["AI_USER_EXISTS"] = "No";
                }
            }
            catch (Exception e)
            {
                session["AI_USER_EXISTS"] = "No";
                session["USER_VALIDATION_ERROR"] = "An error occurred during the validation of the user credentials:\r\n" + e.Message;
                Log(session, "Custom Action CheckIfUserExists returned an exception.\r\n" + e.ToString());
            }

            session["USER_PASSWORD2"] = ""; // Clear out so no one can see what it was

            return ActionResult.Success;
        }

        /// <summary>
        /// Installs a PostScript printer that writes to a file and makes it the default printer. It
        /// returns early on Windows below major version 6, then waits for DocumentConverterService
        /// to run and builds the output path. It installs a printer only when PrinterManager finds
        /// none for that path. Missing properties or printers that fail to load are just logged;
        /// only an exception yields Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallPostscriptPrinter(Session session)
        {
            ActionResult result = ActionResult.Success;

            try
            {
                Log(session, "Starting custom action - InstallPostscriptPrinter.");
                Log(session, "OS version " + Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor);
                if (Environment.OSVersion.Version.Major < 6)
                {
                    Log(session, "Skipping postscript printer installation because printer driver is not supported in this version of OS.");
                    return result;
                }

                // Wait for the service to be running before the printer is installed
                Log(session, "Waiting for DocumentConverterService to start.");
                const string serviceName = "DocumentConverterService";
                bool serviceStarted = false;
                // Twelve polls five seconds apart give the service about a minute to start. If it
                // never runs, the loop still ends and printer setup continues. A new controller is
                // created on each pass so the status is current. If the service does not exist at
                // all, reading Status throws and the action ends with Failure.
                int loopCnt = 12; // 1 minute
                do
                {
                    ServiceController pdfService = new ServiceController(serviceName);
                    if (pdfService != null && pdfService.Status == ServiceControllerStatus.Running)
                    {
                        serviceStarted = true;
                        Log(session, "DocumentConverterService is started.");
                    }
                    else
                    {
                        Thread.Sleep(5000);
                    }

                    pdfService.Close();
                    loopCnt--;
                } while (!serviceStarted && loopCnt > 0);

                Log(session, "Starting installation of Postscript Printer.");

                string postscriptOutputPath = System.IO.Path.GetTempPath() + "tordatia.ps";
                postscriptOutputPath = postscriptOutputPath.ToLower().Replace(Environment.UserName.ToLower(), session["USER_NAME"]);

                // PRINTER_INF_PATH comes from SetEnvironmentVariablesForSilentInstaller, and the
                // certificate is expected beside the INF file: C:\App\Postscript Printer\x.inf
                // gives C:\App\Postscript Printer\Certificate.cer. An INF path with no backslash
                // makes LastIndexOf return -1 and Substring throw, which ends the action with
                // Failure.
                string printerINFPath = session["PRINTER_INF_PATH"];
                string printerName = session["PRINTER_NAME"];

                //Getting postscript driver certificate path file
                string certificateFilePath = printerINFPath.Substring(0, printerINFPath.LastIndexOf("\\")) + "\\Certificate.cer";

                Log(session, "postscriptOutputPath: " + postscriptOutputPath);
                Log(session, "printerINFPath: " + printerINFPath);
                Log(session, "printerName: " + printerName);

                // PrinterInstalled is given the output file path, not PRINTER_NAME. An existing
                // printer bound to that file counts as installed, whatever its name.
                if (PrinterManager.WaitForPrintersToBeLoaded())
                {
                    if (PrinterManager.PrinterInstalled(postscriptOutputPath))
                    {
                        Log(session, "Desired Printer with matching port found, no need to install printer.");
                    }
                    else
                    {
                        Log(session, "Desired Printer not found, installing the printer.");
                        // When any of the three values is empty, installation is skipped and only
                        // logged. Setting PRINTER_NAME as the default printer below still runs.
                        if (!string.IsNullOrEmpty(postscriptOutputPath) && !string.IsNullOrEmpty(printerINFPath) && !string.IsNullOrEmpty(printerName))
                        {
                            PrinterManager.InstallPostscriptPrinter(printerName, postscriptOutputPath, printerINFPath, certificateFilePath);
                            Log(session, "Printer installed.");
                        }
                        else
                        {
                            Log(session, "Missing neccessary parameter for Postscript printer installation.");
                        }
                    }

                    // Even if the printer already exists, still set it as default printer
                    PrinterManager.SetDefaultPrinter(printerName);
                    Log(session, "Printer set as default.");
                }
                else
                {
                    Log(session, "Skipping printer related task because process could not load printers.");
                }
            }
            catch (Exception e)
            {
                result = ActionResult.Failure;
                Log(session, "Custom Action InstallPostscriptPrinter returned an exception.");
                Log(session, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Removes the printer named by PRINTER_NAME through PrinterManager. Errors are logged and
        /// Success is still returned, so a missing printer never blocks uninstall.
        /// </summary>
        [CustomAction]
        public static ActionResult UninstallPostscriptPrinter(Session session)
        {
            try
            {
                string printerName = session["PRINTER_NAME"];
                Log(session, "printerName: " + printerName);
                Log(session, "Uninstalling printer.");

                PrinterManager.DeletePostscriptPrinter(printerName);

                Log(session, "Printer uninstalled.");
            }
            catch (Exception e)
            {
                Log(session, "Custom Action UninstallPostscriptPrinter returned an exception.");
                Log(session, e.Message);
            }

            return ActionResult.Success;
        }


        /// <summary>
        /// Queries DocumentConverterService on the machine named in PDFSERVERNAME, which may be
        /// remote, and records PDFSERVICERUNNING. Only a status of Running gives Yes. An empty
        /// name, a stopped or paused service, an unreachable machine or denied access all give No.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckIfServiceExists(Session session)
        {
            try
            {
                const string serviceName = "DocumentConverterService";
                string machineName = session["PDFSERVERNAME"];

                if (!string.IsNullOrEmpty(machineName))
                {
                    ServiceController pdfService = new ServiceController { MachineName = machineName, ServiceName = serviceName };
                    if (pdfService.Status.Equals(ServiceControllerStatus.Running))
                    {
                        session["PDFSERVICERUNNING"] = "Yes";
                    }
                    else
                    {
                        session["PDFSERVICERUNNING"] = "No";
                    }
                }
                else
                {
                    session["PDFSERVICERUNNING"] = "No";
                }
            }
            catch (Exception e)
            {
                session["PDFSERVICERUNNING"] = "No";
                Log(session, "Custom Action CheckIfServiceExists returned an exception.");
                Log(session, e.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Finds the timer service for the detected SharePoint version on the local machine and
        /// records SPTIMERSERVICERUNNING. If the service is not running and a user interface is
        /// present, the user may retry starting it as often as wanted. Cancelling, a silent run, or
        /// any exception leaves No.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckIfSharePointTimerServiceRunning(Session session)
        {
            try
            {
                string sp2007Ver = session["SP2007VERSION"];
                string sp2010Ver = session["SP2010VERSION"];
                string sp2013Ver = session["SP2013VERSION"];
                string sp2016Ver = session["SP2016VERSION"];
                string sp2019Ver = session["SP2019VERSION"];

                string timerServiceName = string.Empty;
                // SP2007VERSION takes precedence and selects SPTimerV3; every later version shares
                // SPTimerV4.
                if (!String.IsNullOrEmpty(sp2007Ver))
                {
                    timerServiceName = "SPTimerV3";
                }
                else if (!String.IsNullOrEmpty(sp2013Ver) || !String.IsNullOrEmpty(sp2010Ver) || !String.IsNullOrEmpty(sp2016Ver) || !String.IsNullOrEmpty(sp2019Ver))
                {
                    timerServiceName = "SPTimerV4";
                }

                ServiceController timerService = new ServiceController();
                timerService.MachineName = ".";
                timerService.ServiceName = timerServiceName;
                if (timerService.Status.Equals(ServiceControllerStatus.Running))
                {
                    session["SPTIMERSERVICERUNNING"] = "Yes";
                }
                else
                {
                    if (session["UILevel"] != "2")
                    {
                        // Each Retry starts the service, waits three seconds and refreshes the
                        // cached status before testing it. A service that takes longer than three
                        // seconds to reach Running prompts the user again.
                        while (MessageBox.Show("The SharePoint Timer Service is not running. It is required to deploy/retract SharePoint solutions." + Environment.NewLine + "Press 'retry' to start this service or 'cancel' to quit the installation.", "Tordatia - PDF Converter for SharePoint", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Retry)
                        {
                            timerService.Start();
                            Thread.Sleep(3000);
                            timerService.Refresh();
                            if (timerService.Status.Equals(ServiceControllerStatus.Running))
                            {
                                session["SPTIMERSERVICERUNNING"] = "Yes";
                                return ActionResult.Success;
                            }
                        }
                    }
                    session["SPTIMERSERVICERUNNING"] = "No";
                }
            }
            catch (Exception e)
            {
                session["SPTIMERSERVICERUNNING"] = "No";
                Log(session, "Custom Action CheckIfSharePointTimerServiceRunning returned an exception.");
                Log(session, e.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Returns true when an account with this SAM account name is found in the given domain or
        /// on the given machine, and false when none is. Errors are logged and then split by type
        /// name. PrincipalServerDownException counts as not found, while any other exception counts
        /// as found, which leaves the password logon in CheckIfUserExists to decide.
        /// </summary>
        private static bool ValidateUser(Session session, ContextType contextType, string userName, string contextEntityName)
        {
            bool validUser = false;
            try
            {
                using (PrincipalContext pc = new PrincipalContext(contextType, contextEntityName))
                {
                    using (UserPrincipal up = UserPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, userName))
                    {
                        if (up != null)
                        {
                            validUser = true;
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Log(session, "Custom Action ValidateUser returned an exception.");
                Log(session, e.Message);
                if (e.GetType().Name == "PrincipalServerDownException")
                {
                    validUser = false;
                }
                else
                {
                    validUser = true;
                }
            }

            return validUser;
        }

        /// <summary>
        /// Searches all installed services for the exact, case-sensitive name
        /// DocumentConverterService and records Yes or No in PDFSERVICEINSTALLED. An error while
        /// listing services counts as No.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckIfServiceIsInstalled(Session session)
        {
            try
            {
                session["PDFSERVICEINSTALLED"] = ((ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "DocumentConverterService") == null) ? "No" : "Yes");
            }
            catch (Exception ex)
            {
                session["PDFSERVICEINSTALLED"] = "No";
                Log(session, ex.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Asks the helper whether a product with this ProductName is already installed and reads
        /// the answer from the InstallerInstalled machine variable. Clearing the variable first
        /// means a value left by an earlier run cannot be read back if the helper writes nothing.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckIfInstallerIsInstalled(Session session)
        {
            try
            {
                string productName = session["ProductName"];
                Environment.SetEnvironmentVariable("InstallerInstalled", "", EnvironmentVariableTarget.Machine);
                callExternalAction(session, "CheckIfInstallerIsInstalled", productName, 90000);
                session["INSTALLERINSTALLED"] = Environment.GetEnvironmentVariable("InstallerInstalled", EnvironmentVariableTarget.Machine);
            }
            catch (Exception ex)
            {
                session["INSTALLERINSTALLED"] = "No";
                Log(session, "External action CheckIfInstallerIsInstalled returned an exception.");
                Log(session, ex.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Rewrites the WCF base address in the service's .exe.config so that it names this
        /// machine's fully qualified host at port 41734. The file path is APPDIR plus the config
        /// file name, so APPDIR needs its trailing backslash. Any error not caused by a locked file
        /// ends the action with Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult SetServerNameInServiceConfig(Session session)
        {
            ActionResult result = ActionResult.Success;

            try
            {
                string machineName = System.Environment.MachineName;
                // On a domain member, the host name gets the domain appended unless it already
                // ends with it, compared case-insensitively. Host APP01 in domain corp.example
                // gives APP01.corp.example, while a host name already returned as
                // APP01.corp.example is kept. Without a domain, the plain MachineName is used.
                string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                if (!String.IsNullOrEmpty(domainName))
                {
                    domainName = "." + domainName;
                    machineName = Dns.GetHostName();
                    if (!machineName.ToLower().EndsWith(domainName.ToLower()))
                    {
                        machineName += domainName;
                    }
                }

                String serviceConfigFilePath = session["APPDIR"] + "Tordatia.DocumentConverter.Service.exe.config";
                String xPath = "configuration/system.serviceModel/services/service/host/baseAddresses/add";
                String baseAddress = "http://" + machineName + ":41734/Tordatia.DocumentConverter.WebService/";

                // The XPath picks the first add element under baseAddresses. If there is none, the
                // as-cast gives null and the call throws; because that is not a file-lock error,
                // the action ends with Failure.
                int retryCnt = 3;
                while (retryCnt > 0)
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
                        doc.Load(serviceConfigFilePath);
                        (doc.SelectSingleNode(xPath) as XmlElement).SetAttribute("baseAddress", baseAddress);
                        doc.Save(serviceConfigFilePath);
                        retryCnt = 0;
                    }
                    catch (Exception ex)
                    {
                        // If process cannot access the file, retry some times
                        if (ex.Message.IndexOf("The process cannot access the file", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            throw;
                        }
                        // Only file-lock errors, recognized by their message text, are retried:
                        // three attempts in all, one second apart, with the third failure rethrown
                        // to the outer catch. Every other error is rethrown at once.
                        retryCnt--;
                        if (retryCnt <= 0)
                        {
                            throw;
                        }
                        else
                        {
                            Log(session, "An error occurred during \"SetServerNameInServiceConfig\" Custom Action. Retrying " + retryCnt.ToString() + " more time(s).");
                            Log(session, ex.ToString());
                            Log(session, UserInfo);
                            Thread.Sleep(1000);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                result = ActionResult.Failure;
                Log(session, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Sets the InfoPathConverterFullFidelity.UseNativePrintEngine value in the service config
        /// to match USENATIVEPRINTENGINEFORINFOPATH. DocumentConverterService is restarted only
        /// when the stored value changed. Yes maps to true; anything else, including an empty
        /// value, maps to false.
        /// </summary>
        [CustomAction]
        public static ActionResult SetInfoPathConversionModeInConfig(Session session)
        {
            ActionResult result = ActionResult.Success;

            try
            {
                // Apply config changes
                string useNativePrintEngine = session["USENATIVEPRINTENGINEFORINFOPATH"];
                bool useNative = (useNativePrintEngine == "Yes");

                // Get Application Folder
                string serviceConfigFilePath = session["APPDIR"] + "Tordatia.DocumentConverter.Service.exe.config";
                bool restartRequired = false;

                // Same file-lock retry as in SetServerNameInServiceConfig: three attempts, one
                // second apart.
                int retryCnt = 3;
                while (retryCnt > 0)
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.PreserveWhitespace = true; // without this I was getting lots of Landmark nodes added to XML file.
                        doc.Load(serviceConfigFilePath);
                        // Scans the add elements for the key and stops at the first match. The
                        // file is saved only when the stored value differs, compared
                        // case-insensitively, so a stored true matches True and causes no write or
                        // restart. A missing value attribute, or no element with the key, leaves
                        // the file untouched.
                        XmlNodeList mc = doc.GetElementsByTagName("add");
                        for (int i = 0; i < mc.Count; i++)
                        {
                            string keyName = mc[i].Attributes["key"].Value;
                            if (keyName == "InfoPathConverterFullFidelity.UseNativePrintEngine")
                            {
                                if (mc[i].Attributes["value"] != null && mc[i].Attributes["value"].Value != null && mc[i].Attributes["value"].Value.ToLower() != useNative.ToString().ToLower())
                                {
                                    // bool.ToString writes True or False with a capital letter,
                                    // which the case-insensitive comparison above still treats as
                                    // equal to the lower-case forms.
                                    mc[i].Attributes["value"].Value = useNative.ToString();
                                    doc.Save(serviceConfigFilePath);
                                    restartRequired = true;
                                    Log(session, "Config file updated with UseNativePrintEngine=" + useNativePrintEngine);
                                }
                                break;
                            }
                        }

                        retryCnt = 0;
                    }
                    catch (Exception ex)
                    {
                        // If process cannot access the file, retry some times
                        if (ex.Message.IndexOf("The process cannot access the file", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            throw;
                        }
                        retryCnt--;
                        if (retryCnt <= 0)
                        {
                            throw;
                        }
                        else
                        {
                            Log(session, "An error occurred during \"SetInfoPathConversionModeInConfig\" Custom Action. Retrying " + retryCnt.ToString() + " more time(s).");
                            Log(session, ex.ToString());
                            Log(session, UserInfo);
                            Thread.Sleep(1000);
                        }
                    }
                }

                // Restart service
                if (restartRequired)
                {
                    // The restart stops a running service and waits up to 60 seconds for Stopped.
                    // A fresh controller then reads the current state, so the start decision does
                    // not rely on a cached status. A service that was not running beforehand is
                    // simply started. If the stop wait times out, WaitForStatus throws and the
                    // action reports Failure although the config was already saved.
                    const string serviceName = "DocumentConverterService";
                    ServiceController pdfService = new ServiceController(serviceName);
                    if (pdfService != null && pdfService.Status == ServiceControllerStatus.Running)
                    {
                        pdfService.Stop();
                        pdfService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(60000));
                        Log(session, "DocumentConverterService stopped.");
                    }
                    ServiceController pdfService2 = new ServiceController(serviceName);
                    if (pdfService2 != null && pdfService2.Status == ServiceControllerStatus.Stopped)
                    {
                        pdfService2.Start();
                        Log(session, "DocumentConverterService started.");
                    }
                    Log(session, "DocumentConverterService restarted.");
                }
            }
            catch (Exception e)
            {
                result = ActionResult.Failure;
                Log(session, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Loads the web service assembly extracted to the installer's temp folder and passes it,
        /// with the license XML, to LicenseValidator. The outcome is translated into the
        /// LICENSESTATUS strings that ValidateParamsForSilentInstaller tests, and Success is
        /// returned in every case.
        /// </summary>
        [CustomAction]
        public static ActionResult ValidateLicense(Session session)
        {
            try
            {
                // Unknown
                session["LICENSESTATUS"] = "";

                // Get Temp folder
                string tempFolder = session["TempFolder"];

                // Get License file path
                string licenseFilePath = session["LICENSE_FILEPATH"];

                // Check if file exist
                if (File.Exists(licenseFilePath))
                {
                    // Read XML
                    String licenseXML = File.ReadAllText(licenseFilePath);

                    // The assembly path is TempFolder, then ProductVersion, a backslash and the
                    // DLL name. A TempFolder of C:\Temp\ gives C:\Temp\ followed by the version
                    // folder and the file. If the file is absent, LoadFile throws and the status
                    // becomes Corrupt.
                    String webServicePath = tempFolder + session["ProductVersion"] + "\\Tordatia.DocumentConverter.WebService.dll";

                    // Validate License
                    LicenseValidator licenseValidator = new LicenseValidator(Assembly.LoadFile(webServicePath), licenseXML);
                    LicenseResult result = licenseValidator.Validate();
                    // InvalidSignature, InvalidXML and Invalid all collapse to InValid, so
                    // ValidateParamsForSilentInstaller shows one message for the three of them. A
                    // state not listed here leaves the empty status set above.
                    switch (result.LicenseState)
                    {
                        case LicenseStatuses.Valid:
                            session["LICENSESTATUS"] = "Valid";
                            break;
                        case LicenseStatuses.InvalidProduct:
                            session["LICENSESTATUS"] = "InvalidProduct";
                            break;
                        case LicenseStatuses.Expired:
                            session["LICENSESTATUS"] = "Expired";
                            break;
                        case LicenseStatuses.Corrupt:
                            session["LICENSESTATUS"] = "Corrupt";
                            break;
                        case LicenseStatuses.InvalidSignature:
                            session["LICENSESTATUS"] = "InValid";
                            break;
                        case LicenseStatuses.InvalidXML:
                            session["LICENSESTATUS"] = "InValid";
                            break;
                        case LicenseStatuses.Invalid:
                            session["LICENSESTATUS"] = "InValid";
                            break;
                    }
                }
                else
                {
                    session["LICENSESTATUS"] = "InValidFile";
                }
            }
            catch (Exception e)
            {
                // Any failure here, from reading the file to loading the assembly or validating,
                // is reported as Corrupt.
                session["LICENSESTATUS"] = "Corrupt";
                Log(session, e.Message);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Hands the license path to the helper's ImportLicense action only when the file exists,
        /// so a missing file is skipped without a message. The helper's result is not checked,
        /// though callExternalAction still logs and shows its errors.
        /// </summary>
        [CustomAction]
        public static ActionResult ImportLicense(Session session)
        {
            try
            {
                // Get License file path
                string licenseFilePath = session["LICENSE_FILEPATH"];

                // Check if file exist
                if (File.Exists(licenseFilePath))
                {
                    callExternalAction(session, "ImportLicense", licenseFilePath, 90000);
                }
            }
            catch (Exception e)
            {
                Log(session, "External action ImportLicense returned an exception.");
                Log(session, e.Message);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Records whether Office is installed and in a supported version in ISOFFICEINSTALLED and
        /// ISOFFICESVERSIONSUPPORTED, using MSOfficeInfo. It then asks the helper whether Office is
        /// a Click-to-Run installation. An answer of Yes clears both flags, so setup treats such an
        /// installation as absent.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckIfMSOfficeInstalled(Session session)
        {
            try
            {
                Boolean officeInstalled = MSOfficeInfo.CheckIfMSOfficeInstalled();
                if (officeInstalled)
                {
                    session["ISOFFICEINSTALLED"] = "Yes";

                    Boolean officeSupported = MSOfficeInfo.CheckIfMSOfficeSupported();
                    if (officeSupported)
                    {
                        session["ISOFFICESVERSIONSUPPORTED"] = "Yes";
                        try
                        {
                            // If the helper call throws, both flags stay Yes. Only an explicit Yes
                            // in Click2RunOfficeInstalled clears them, and the variable is emptied
                            // first so an old answer cannot do so.
                            Environment.SetEnvironmentVariable("Click2RunOfficeInstalled", "", EnvironmentVariableTarget.Machine);
                            callExternalAction(session, "CheckIfCTROfficeIsInstalled", string.Empty, 90000);
                            session["Click2RunOfficeInstalled"] = Environment.GetEnvironmentVariable("Click2RunOfficeInstalled", EnvironmentVariableTarget.Machine);

                            if (session["Click2RunOfficeInstalled"] == "Yes")
                            {
                                // ignore if Click2Run Office is installed because licensing is a problem
                                // https://support.microsoft.com/en-us/kb/2639247
                                session["ISOFFICESVERSIONSUPPORTED"] = "No";
                                session["ISOFFICEINSTALLED"] = "No";
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(session, "External action Click2RunOfficeInstalled returned an exception.");
                            Log(session, ex.Message);
                        }
                    }
                    else
                    {
                        session["ISOFFICESVERSIONSUPPORTED"] = "No";
                    }
                }
                else
                {
                    session["ISOFFICEINSTALLED"] = "No";
                    session["ISOFFICESVERSIONSUPPORTED"] = "No";
                }

            }
            catch (Exception e)
            {
                session["ISOFFICEINSTALLED"] = "No";
                session["ISOFFICESVERSIONSUPPORTED"] = "No";
                Log(session, e.Message);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Asks LsaWrapper to add SeServiceLogonRight to the account. The wrapper is disposed
        /// afterwards, and any exception propagates to CheckIfUserExists.
        /// </summary>
        private static void grantLogOnAsAServiceRight(string username)
        {
            using (HelperClasses.LsaWrapper lsaWrapper = new HelperClasses.LsaWrapper())
            {
                lsaWrapper.AddPrivileges(username, "SeServiceLogonRight");
            }
        }

        /// <summary>
        /// Returns the SID that LsaWrapper resolves for the account name. CheckIfMSOfficeIsRunOnce
        /// passes it to MSOfficeInfo.
        /// </summary>
        private static string getSIDByAccountName(string username)
        {
            string result = string.Empty;
            using (HelperClasses.LsaWrapper lsaWrapper = new HelperClasses.LsaWrapper())
            {
                result = lsaWrapper.GetSid(username);
            }

            return result;
        }

        /// <summary>
        /// Sets ISOFFICERUNONCE to Yes when MSOfficeInfo reports true for the SID of USER_NAME. It
        /// checks only when ISOFFICEINSTALLED is Yes, so CheckIfMSOfficeInstalled must run first. A
        /// failed SID lookup or check gives No.
        /// </summary>
        [CustomAction]
        public static ActionResult CheckIfMSOfficeIsRunOnce(Session session)
        {
            try
            {
                session["ISOFFICERUNONCE"] = "No";

                if (session["ISOFFICEINSTALLED"] == "Yes")
                {
                    Boolean officeRunOnce = MSOfficeInfo.CheckIfMSOfficeIsRunOnce(getSIDByAccountName(session["USER_NAME"]));
                    if (officeRunOnce)
                        session["ISOFFICERUNONCE"] = "Yes";
                }
            }
            catch (Exception e)
            {
                session["ISOFFICERUNONCE"] = "No";
                Log(session, e.Message);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// When InstallPDFConverterWSP obtained a CENTRALADMINURL, hands the settings page under
        /// that URL to explorer. Otherwise it starts the SharePoint configuration wizard executable
        /// with -cmd showcentraladmin, found under the Program Files folder for the OS bitness.
        /// Errors are logged and ignored.
        /// </summary>
        [CustomAction]
        public static ActionResult OpenCentralAdmin(Session session)
        {
            try
            {
                string centralAdminUrl = session["CENTRALADMINURL"];
                if (!String.IsNullOrEmpty(centralAdminUrl))
                {
                    Process cmd = new Process();
                    cmd.StartInfo.FileName = "explorer";
                    cmd.StartInfo.Arguments = centralAdminUrl + "/_admin/Tordatia.PDFConverter/WebAppDocumentConverterSettings.aspx";
                    cmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    cmd.Start();
                }
                else
                {
                    string sp2007Ver = session["SP2007VERSION"];
                    string sp2010Ver = session["SP2010VERSION"];
                    string sp2013Ver = session["SP2013VERSION"];
                    string sp2016Ver = session["SP2016VERSION"];
                    string sp2019Ver = session["SP2019VERSION"];

                    string programFilesDir = "";
                    // VersionNT64 is set only on 64-bit Windows. An empty value selects the 32-bit
                    // Program Files folder.
                    if (String.IsNullOrEmpty(session["VersionNT64"]))
                    {
                        programFilesDir = session["ProgramFilesFolder"];
                    }
                    else
                    {
                        programFilesDir = session["ProgramFiles64Folder"];
                    }

                    // The version folder comes from the first set property in the order 2007,
                    // 2010, 2013, 2016, 2019. With only SP2016VERSION set on 64-bit Windows, the
                    // result is ProgramFiles64Folder plus Common Files\Microsoft Shared\Web Server
                    // Extensions\16\BIN\psconfigui.exe. With none set, the path stops at the Web
                    // Server Extensions folder.
                    string psconfigui = "Common Files\\Microsoft Shared\\Web Server Extensions\\";
                    string psconfig_rel = "\\BIN\\psconfigui.exe";
                    if (!String.IsNullOrEmpty(sp2007Ver))
                    {
                        psconfigui = psconfigui + "12" + psconfig_rel;
                    }
                    else if (!String.IsNullOrEmpty(sp2010Ver))
                    {
                        psconfigui = psconfigui + "14" + psconfig_rel;
                    }
                    else if (!String.IsNullOrEmpty(sp2013Ver))
                    {
                        psconfigui = psconfigui + "15" + psconfig_rel;
                    }
                    else if (!String.IsNullOrEmpty(sp2016Ver))
                    {
                        psconfigui = psconfigui + "16" + psconfig_rel;
                    }
                    else if (!String.IsNullOrEmpty(sp2019Ver))
                    {
                        psconfigui = psconfigui + "17" + psconfig_rel;
                    }

                    psconfigui = programFilesDir + psconfigui;
                    Process cmd = new Process();
                    cmd.StartInfo.FileName = psconfigui;
                    cmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    cmd.StartInfo.Arguments = "-cmd showcentraladmin";
                    cmd.Start();

                    // Waits up to 90 seconds. On timeout, the launched process is left running
                    // because Close only releases the handle, and a log entry is written.
                    bool isExit = cmd.WaitForExit(90000);
                    cmd.Close();

                    if (!isExit)
                    {
                        Log(session, "Show central admin process exited after timeout.");
                    }
                }
            }
            catch (Exception e)
            {
                Log(session, "Custom action OpenCentralAdmin returned an exception.");
                Log(session, e.Message);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Runs the helper's AddMachineNameToServiceConfig action and passes its result on, so a
        /// helper error makes this custom action fail.
        /// </summary>
        [CustomAction]
        public static ActionResult AddMachineNameToServiceConfig(Session session)
        {
            ActionResult result;

            try
            {
                result = callExternalAction(session, "AddMachineNameToServiceConfig", string.Empty);
            }
            catch (Exception e)
            {
                result = ActionResult.Failure;
                Log(session, "External action AddMachineNameToServiceConfig returned an exception.");
                Log(session, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Starts the helper executable with the action name and one parameter, waits for it, then
        /// reads the error, warning and warning stack trace it left in machine variables whose
        /// names end with the action. A non-empty error, a timeout or a launch failure yields
        /// Failure and, with a user interface, a dialog. A warning is logged and shown but leaves
        /// the result unchanged. Callers needing other values read their own variables afterwards.
        /// </summary>
        private static ActionResult callExternalAction(Session session, string action, string param1, int timeout = 90000)
        {
            ActionResult result = ActionResult.Success;
            string strError = "";
            string strWarning = "";
            string strWarningStackTrace = "";

            string exePath = "";
            string arguments = "";

            try
            {
                // set Process.StartInfo.FileName with right value. This is our program to run.
                if (action == "AddMachineNameToSharePointConfig" || action == "ImportLicense")
                {
                    // ImportLicense and AddMachineNameToSharePointConfig launch the executable
                    // named by this property. Every other action launches the one named in the
                    // else branch.
                    exePath = session["AI_TORDATIA.DOCUMENTCONVERTER.INSTALL_4"];
                }
                else
                {
                    exePath = session["AI_TORDATIA.DOCUMENTCONVERTER.INSTALLER"];
                }

                // action parameter is neccessary for installer to know the action to take
                // To pass MSI properties, surround value with \" \"        <-- This is really important to have because properties can contain blank spaces 
                arguments = "\"" + action + "\" \"" + (param1 ?? string.Empty).Replace("\"", "\\\"") + "\""; // Pass MSI property to installer.

                // With action ImportLicense and param1 C:\lic\a "b".xml, the argument string built
                // above reads "ImportLicense" "C:\lic\a \"b\".xml". A null param1 becomes an empty
                // quoted string.
                int retryCnt = 3;
                while (retryCnt > 0)
                {
                    try
                    {
                        // The three result variables are cleared before each attempt, so text from
                        // an earlier run of the same action, or from a failed attempt, is not
                        // taken as this run's result.
                        Environment.SetEnvironmentVariable("ExternalActionError-" + action, "", EnvironmentVariableTarget.Machine);
                        Environment.SetEnvironmentVariable("ExternalActionWarning-" + action, "", EnvironmentVariableTarget.Machine);
                        Environment.SetEnvironmentVariable("ExternalActionWarningStackTrace-" + action, "", EnvironmentVariableTarget.Machine);

                        Process cmd = new Process();
                        cmd.StartInfo.FileName = exePath;
                        cmd.StartInfo.Arguments = arguments;
                        cmd.Start();

                        // On timeout the helper keeps running, since Close only releases the
                        // handle. Its error variable is then ignored in favor of a timeout
                        // message, which makes the call fail.
                        bool isExit = cmd.WaitForExit(timeout);
                        cmd.Close();

                        if (!isExit)
                        {
                            Log(session, string.Format("External action '{0}' process exited after timeout.", action));
                        }

                        strError = isExit ? Environment.GetEnvironmentVariable("ExternalActionError-" + action, EnvironmentVariableTarget.Machine) : string.Format("External action '{0}' did not exit within {1} ms.", action, timeout);
                        strWarning = Environment.GetEnvironmentVariable("ExternalActionWarning-" + action, EnvironmentVariableTarget.Machine);
                        strWarningStackTrace = Environment.GetEnvironmentVariable("ExternalActionWarningStackTrace-" + action, EnvironmentVariableTarget.Machine);

                        retryCnt = 0;
                    }
                    catch (Win32Exception ex)
                    {
                        // If access is denied, retry some times
                        if (ex.Message.IndexOf("Access is denied", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            throw;
                        }
                        // Only Win32 errors whose message contains Access is denied are retried:
                        // up to three launches one second apart, with the identity and file
                        // details logged each time. Other launch errors, and the last failed
                        // attempt, go to the outer catch, where the exception text becomes the
                        // error.
                        retryCnt--;
                        if (retryCnt <= 0)
                        {
                            throw;
                        }
                        else
                        {
                            Log(session, "An error occurred while executing \"" + action + "\" action. Retrying " + retryCnt.ToString() + " more time(s).");
                            Log(session, ex.ToString());
                            Log(session, UserInfo);
                            Log(session, GetExternalActionInfo(exePath, arguments));
                            Thread.Sleep(1000);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                result = ActionResult.Failure;
                strError = e.ToString();
            }

            // The full error text is logged with the identity and file details first. Anything
            // over 1000 characters is then cut to that length for the dialog.
            if (!string.IsNullOrEmpty(strError))
            {
                result = ActionResult.Failure;

                Log(session, "An error occurred in \"" + action + "\" action.");
                Log(session, strError);
                Log(session, UserInfo);
                Log(session, GetExternalActionInfo(exePath, arguments));

                // Display error
                // Error message has limit of characters
                if (strError.Length > 1000)
                {
                    strError = strError.Substring(0, 1000);
                }

                // A failed package uninstall shows instructions naming the package, which arrives
                // in param1 for that action, in place of the generic error dialog.
                if (action == UNINSTALL_WSP_ACTION)
                {
                    ProcessUninstallWSPError(session, param1);
                }
                else
                {
                    ProcessException(session, action, strError);
                }
            }

            // A warning is processed even when an error was also reported, so one call can show
            // two dialogs.
            if (!string.IsNullOrEmpty(strWarning))
            {
                Log(session, "An error occurred in \"" + action + "\" action (Warning).");
                Log(session, strWarning);

                if (!string.IsNullOrEmpty(strWarningStackTrace))
                {
                    Log(session, strWarningStackTrace);
                }

                ProcessWarning(session, action, strWarning);
            }

            return result;
        }

        /// <summary>
        /// Runs AddMachineNameToSharePointConfig, one of the two actions sent to the alternate
        /// helper executable chosen in callExternalAction, and returns the helper's result.
        /// </summary>
        [CustomAction]
        public static ActionResult AddMachineNameToSharePointConfig(Session session)
        {
            ActionResult result;

            try
            {
                result = callExternalAction(session, "AddMachineNameToSharePointConfig", string.Empty);
            }
            catch (Exception e)
            {
                result = ActionResult.Failure;
                Log(session, "External action AddMachineNameToSharePointConfig returned an exception.");
                Log(session, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Presets IsSPAdmin to false, so the answer stays no unless the helper overwrites it, then
        /// maps the helper's value to ISSPADMIN. An unparseable value or a failed call is logged
        /// and leaves ISSPADMIN as it was, and Success is returned either way.
        /// </summary>
        [CustomAction]
        public static ActionResult SharePointAdminAccessCheck(Session session)
        {
            try
            {
                Environment.SetEnvironmentVariable("IsSPAdmin", "false", EnvironmentVariableTarget.Machine);

                callExternalAction(session, "SharePointAdminAccessCheck", string.Empty, 90000);

                string isAdmin = Environment.GetEnvironmentVariable("IsSPAdmin", EnvironmentVariableTarget.Machine);
                if (Convert.ToBoolean(isAdmin))
                {
                    session["ISSPADMIN"] = "Yes";
                }
                else
                {
                    session["ISSPADMIN"] = "No";
                }
            }
            catch (Exception ex)
            {
                Log(session, "External action SharePointAdminAccessCheck returned an exception.");
                Log(session, ex.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Adds a netsh firewall rule allowing outbound TCP on local port 41734, the port in the
        /// base address written by SetServerNameInServiceConfig. It waits up to a minute for netsh.
        /// Errors and timeouts are only logged.
        /// </summary>
        [CustomAction]
        public static ActionResult OpenOutboundFirewallPort(Session session)
        {
            try
            {
                Process firewallProcess = new Process();
                firewallProcess.StartInfo.FileName = "netsh";
                firewallProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                firewallProcess.StartInfo.Arguments = "advfirewall firewall add rule name=\"Tordatia Document Converter Service Outbound Port\" dir=out action=allow protocol=TCP localport=41734";
                firewallProcess.Start();

                bool isExit = firewallProcess.WaitForExit(60000);
                firewallProcess.Close();

                if (!isExit)
                {
                    Log(session, "Outbound firewall rule process exited after timeout.");
                }
            }
            catch (Exception e)
            {
                Log(session, "External action OpenOutboundFirewallPort returned an exception.");
                Log(session, e.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Inbound counterpart of OpenOutboundFirewallPort for the same port, with the same
        /// one-minute wait and log-only error handling.
        /// </summary>
        [CustomAction]
        public static ActionResult OpenInboundFirewallPort(Session session)
        {
            try
            {
                Process firewallProcess = new Process();
                firewallProcess.StartInfo.FileName = "netsh";
                firewallProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                firewallProcess.StartInfo.Arguments = "advfirewall firewall add rule name=\"Tordatia Document Converter Service Inbound Port\" dir=in action=allow protocol=TCP localport=41734";
                firewallProcess.Start();

                bool isExit = firewallProcess.WaitForExit(60000);
                firewallProcess.Close();

                if (!isExit)
                {
                    Log(session, "Inbound firewall rule process exited after timeout.");
                }
            }
            catch (Exception e)
            {
                Log(session, e.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Deletes every firewall rule, whatever its name or direction, that matches TCP local port
        /// 41734. This removes both rules the open actions add, along with any other rule on that
        /// port.
        /// </summary>
        [CustomAction]
        public static ActionResult CloseFirewallPorts(Session session)
        {
            try
            {
                Process firewallProcess = new Process();
                firewallProcess.StartInfo.FileName = "netsh";
                firewallProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                firewallProcess.StartInfo.Arguments = "advfirewall firewall delete rule name=all protocol=TCP localport=41734";
                firewallProcess.Start();

                bool isExit = firewallProcess.WaitForExit(60000);
                firewallProcess.Close();

                if (!isExit)
                {
                    Log(session, "Close firewall rule process exited after timeout.");
                }
            }
            catch (Exception e)
            {
                Log(session, "External action CloseFirewallPorts returned an exception.");
                Log(session, e.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Asks the helper whether the solution packages already exist in the farm, through the
        /// WSPAlreadyExists variable cleared beforehand. Only the value Yes makes
        /// ValidateParamsForSilentInstaller stop.
        /// </summary>
        [CustomAction]
        public static ActionResult DetectAlreadyExistingWSP(Session session)
        {
            try
            {
                Environment.SetEnvironmentVariable("WSPAlreadyExists", "", EnvironmentVariableTarget.Machine);
                callExternalAction(session, "DetectAlreadyExistingWSP", string.Empty, 90000);

                session["WSPALREADYEXISTS"] = Environment.GetEnvironmentVariable("WSPAlreadyExists", EnvironmentVariableTarget.Machine);
            }
            catch (Exception e)
            {
                Log(session, "External action DetectAlreadyExistingWSP returned an exception.");
                Log(session, e.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Deploys the converter package matching the detected version, then asks the helper for
        /// the Central Administration URL whether or not the deployment succeeded. The returned
        /// result reflects the deployment only. A failed URL lookup leaves CENTRALADMINURL empty,
        /// which makes OpenCentralAdmin fall back to the configuration wizard.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallPDFConverterWSP(Session session)
        {
            ActionResult result;
            try
            {
                string wspPath = GetWSPPath(session, WSPType.PDFConverter);
                result = callExternalAction(session, INSTALL_WSP_ACTION, wspPath, INSTALL_WSP_TIMEOUT);
            }
            catch (Exception e)
            {
                result = ActionResult.Failure;
                Log(session, "External action InstallWSP returned an exception.");
                Log(session, e.Message);
            }

            // if external action sets the CentralAdminUrl environment variable, the setup should open the Central Admin Settings page
            try
            {
                // The property and the machine variable are both cleared first, so a failed helper
                // call cannot leave an old URL behind.
                session["CENTRALADMINURL"] = "";
                Environment.SetEnvironmentVariable("CentralAdminUrl", "", EnvironmentVariableTarget.Machine);
                callExternalAction(session, "GetCentralAdminUrl", "", 90000);
                session["CENTRALADMINURL"] = Environment.GetEnvironmentVariable("CentralAdminUrl", EnvironmentVariableTarget.Machine);
            }
            catch (Exception e)
            {
                Log(session, "External action GetCentralAdminUrl returned an exception.");
                Log(session, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Deploys the license package for the detected version with the six-minute install timeout
        /// and returns the helper's result.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallLicenseWSP(Session session)
        {
            ActionResult result;
            try
            {
                string wspPath = GetWSPPath(session, WSPType.License);
                result = callExternalAction(session, INSTALL_WSP_ACTION, wspPath, INSTALL_WSP_TIMEOUT);
            }
            catch (Exception e)
            {
                result = ActionResult.Failure;
                Log(session, "External action InstallWSP returned an exception.");
                Log(session, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Asks the helper whether the farm is 2019 or newer, reading the answer from the
        /// SP2019VERSION machine variable. Yes sets the SP2019VERSION property to Installed and
        /// clears SP2016VERSION, so that the version chains in GetWSPPath and GetWSPName reach
        /// their 2019 branch instead of the shared 2013 and 2016 branch. Any other answer clears
        /// SP2019VERSION.
        /// </summary>
        [CustomAction]
        public static ActionResult DetectIfSharePoint2019OrNewer(Session session)
        {
            ActionResult result;
            try
            {
                // Cleared first, so only this call's answer counts. The flags are updated from the
                // variable even when the helper reports an error, but that error still makes the
                // action return Failure.
                Environment.SetEnvironmentVariable("SP2019VERSION", "", EnvironmentVariableTarget.Machine);

                result = callExternalAction(session, "DetectIfSharePoint2019OrNewer", "", 90000);

                string sp2019VersionFlag = Environment.GetEnvironmentVariable("SP2019VERSION", EnvironmentVariableTarget.Machine);

                Log(session, "SP2019VERSION=" + sp2019VersionFlag);

                if (sp2019VersionFlag == "Yes")
                {
                    session["SP2019VERSION"] = "Installed";
                    session["SP2016VERSION"] = null; // Prevent going through upgrade casing to SP2016
                }
                else
                {
                    // In absence of adding any version here, we're purposly leaving it blank causing the flow to not install WSP
                    session["SP2019VERSION"] = null;
                }
            }
            catch (Exception e)
            {
                result = ActionResult.Failure;
                Log(session, "External action DetectIfSharePoint2019OrNewer returned an exception.");
                Log(session, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Deploys the workflow package. GetWSPPath returns an empty path for 2007 and 2010 farms,
        /// which the helper receives as an empty quoted argument.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallWorkflowManagerWSP(Session session)
        {
            ActionResult result;
            try
            {
                string wspPath = GetWSPPath(session, WSPType.WorkflowManager);
                result = callExternalAction(session, INSTALL_WSP_ACTION, wspPath, INSTALL_WSP_TIMEOUT);
            }
            catch (Exception e)
            {
                result = ActionResult.Failure;
                Log(session, "External action InstallWSP returned an exception.");
                Log(session, e.Message);
            }

            return result;
        }

        /// <summary>
        /// Returns the file location, read from session properties, of the requested package for
        /// the first version matched in the order 2007, 2010, 2013 or 2016, 2019. The 2013 and 2016
        /// farms share one converter package, 2013 and later share the license and workflow
        /// packages, and 2007 and 2010 have no workflow package. With no version set, every request
        /// returns an empty string.
        /// </summary>
        private static string GetWSPPath(Session session, WSPType wSPType)
        {
            string wspPDFPath = string.Empty;
            string wspLicensePath = string.Empty;
            string wspWorkflowManageerPath = string.Empty;

            string sp2007Ver = session["SP2007VERSION"];
            string sp2010Ver = session["SP2010VERSION"];
            string sp2013Ver = session["SP2013VERSION"];
            string sp2016Ver = session["SP2016VERSION"];
            string sp2019Ver = session["SP2019VERSION"];

            if (!String.IsNullOrEmpty(sp2007Ver))
            {
                wspPDFPath = session["AI_TORDATIA.PDFCONVERTER.WSP"];
                wspLicensePath = session["AI_TORDATIA.LICENSING.WSP"];
            }
            else if (!String.IsNullOrEmpty(sp2010Ver))
            {
                wspPDFPath = session["AI_TORDATIA.PDFCONVERTER.SP2010.WSP"];
                wspLicensePath = session["AI_TORDATIA.LICENSING.WSP"];
            }
            else if (!String.IsNullOrEmpty(sp2013Ver) || !String.IsNullOrEmpty(sp2016Ver))
            {
                wspPDFPath = session["AI_TORDATIA.PDFCONVERTER.SP2013.WSP"];
                wspLicensePath = session["AI_TORDATIA.LICENSING.SP2013.WSP"];
                wspWorkflowManageerPath = session["AI_TORDATIA.PDFCONVERTER.WORKFLOWMANAGE"];
            }
            else if (!String.IsNullOrEmpty(sp2019Ver))
            {
                wspPDFPath = session["AI_TORDATIA.PDFCONVERTER.SP2019.WSP"];
                wspLicensePath = session["AI_TORDATIA.LICENSING.SP2013.WSP"];
                wspWorkflowManageerPath = session["AI_TORDATIA.PDFCONVERTER.WORKFLOWMANAGE"];
            }

            switch (wSPType)
            {
                case WSPType.PDFConverter:
                    return wspPDFPath;
                case WSPType.License:
                    return wspLicensePath;
                case WSPType.WorkflowManager:
                    return wspWorkflowManageerPath;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Counterpart of GetWSPPath that returns fixed solution file names in place of paths, with
        /// the same version precedence. The uninstall actions hand these names to the helper, so
        /// they must match what was deployed. With SP2016VERSION set, for example, License returns
        /// the 2013-2019 licensing package name.
        /// </summary>
        private static string GetWSPName(Session session, WSPType wSPType)
        {
            string wspPDFName = string.Empty;
            string wspLicenseName = string.Empty;
            string wspWorkfowName = string.Empty;

            string sp2007Ver = session["SP2007VERSION"];
            string sp2010Ver = session["SP2010VERSION"];
            string sp2013Ver = session["SP2013VERSION"];
            string sp2016Ver = session["SP2016VERSION"];
            string sp2019Ver = session["SP2019VERSION"];

            if (!String.IsNullOrEmpty(sp2007Ver))
            {
                wspPDFName = "tordatia.pdfconverter.wsp";
                wspLicenseName = "tordatia.licensing.wsp";
            }
            else if (!String.IsNullOrEmpty(sp2010Ver))
            {
                wspPDFName = "tordatia.pdfconverter.sp2010.wsp";
                wspLicenseName = "tordatia.licensing.wsp";
            }
            else if (!String.IsNullOrEmpty(sp2013Ver) || !String.IsNullOrEmpty(sp2016Ver))
            {
                wspPDFName = "tordatia.pdfconverter.sp2013-2016.wsp";
                wspLicenseName = "tordatia.licensing.sp2013-2019.wsp";
                wspWorkfowName = "tordatia.pdfconverter.workflowmanager.wsp";
            }
            else if (!String.IsNullOrEmpty(sp2019Ver))
            {
                wspPDFName = "tordatia.pdfconverter.sp2019.wsp";
                wspLicenseName = "tordatia.licensing.sp2013-2019.wsp";
                wspWorkfowName = "tordatia.pdfconverter.workflowmanager.wsp";
            }

            switch (wSPType)
            {
                case WSPType.PDFConverter:
                    return wspPDFName;
                case WSPType.License:
                    return wspLicenseName;
                case WSPType.WorkflowManager:
                    return wspWorkfowName;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Retracts the converter package by name with the sixteen-minute timeout. Failures are
        /// logged and shown as retract-by-hand instructions, but Success is returned, so removal
        /// continues.
        /// </summary>
        [CustomAction]
        public static ActionResult UninstallPDFConverterWSP(Session session)
        {
            try
            {
                string wspName = GetWSPName(session, WSPType.PDFConverter);
                callExternalAction(session, UNINSTALL_WSP_ACTION, wspName, UNINSTALL_WSP_TIMEOUT);
            }
            catch (Exception e)
            {
                Log(session, "External action UninstallWSP returned an exception.");
                Log(session, e.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Same pattern as UninstallPDFConverterWSP, for the license package.
        /// </summary>
        [CustomAction]
        public static ActionResult UninstallLicenseWSP(Session session)
        {
            try
            {
                string wspName = GetWSPName(session, WSPType.License);
                callExternalAction(session, UNINSTALL_WSP_ACTION, wspName, UNINSTALL_WSP_TIMEOUT);
            }
            catch (Exception e)
            {
                Log(session, "External action UninstallWSP returned an exception.");
                Log(session, e.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Same pattern for the workflow package. For 2007 and 2010 farms the name is empty and the
        /// helper receives an empty argument.
        /// </summary>
        [CustomAction]
        public static ActionResult UninstallWorkflowWSP(Session session)
        {
            try
            {
                string wspName = GetWSPName(session, WSPType.WorkflowManager);
                callExternalAction(session, UNINSTALL_WSP_ACTION, wspName, UNINSTALL_WSP_TIMEOUT);
            }
            catch (Exception e)
            {
                Log(session, "External action UninstallWSP returned an exception.");
                Log(session, e.Message);
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult CheckIfServiceAccountIsLocalAdmin(Session session)
        {
            return ActionResult.Success;
        }

        /// <summary>
        /// When VersionNT is 600 or more, creates the Desktop folder in the system profile under
        /// each system directory listed for this OS, if it is missing. Existing folders are left
        /// alone. Every error is logged, and Success is returned.
        /// </summary>
        [CustomAction]
        public static ActionResult InstallCPUSpecificDependencies(Session session)
        {
            try
            {
                // On Windows 64-bits:
                // - 64 bit CLR -> C:\Windows\Sysnative\config\systemprofile\Desktop
                // - 32 bit CLR -> C:\Windows\SysWow64\config\systemprofile\Desktop
                // On Windows 32-bits:
                // - 32 bit CLR -> C:\Windows\System32\config\systemprofile\Desktop

                List<string> sysFolders = new List<string>();
                // VersionNT64 is empty on 32-bit Windows, which gets only System32. 64-bit Windows
                // gets both the Sysnative and SysWOW64 paths.
                if (String.IsNullOrEmpty(session["VersionNT64"]))
                {
                    // 32bit OS
                    Log(session, String.Format("32-bit OS ({0}) detected.", session["VersionNT64"]));
                    sysFolders.Add(@"\System32\config\systemprofile\Desktop");
                }
                else
                {
                    // 64bit OS
                    Log(session, String.Format("64-bit OS ({0}) detected.", session["VersionNT64"]));
                    sysFolders.Add(@"\Sysnative\config\systemprofile\Desktop"); // sysnative is to be used by 32-bit running apps to access 64bit system directories
                    sysFolders.Add(@"\SysWOW64\config\systemprofile\Desktop");
                }

                // VersionNT must parse as an integer. A non-numeric value throws, and the
                // exception is only logged.
                if (!String.IsNullOrEmpty(session["VersionNT"]) && (Convert.ToInt32(session["VersionNT"]) >= 600))
                {
                    // Windows Vista or newer version (Windows 7...)
                    string windowsFolder = session["WindowsFolder"];

                    bool needToConfigureDeskopFolder = false;
                    foreach (string sysFolder in sysFolders)
                    {
                        // Collapses the doubled backslash that appears when WindowsFolder ends
                        // with one: C:\Windows\ plus \SysWOW64\config\systemprofile\Desktop gives
                        // C:\Windows\SysWOW64\config\systemprofile\Desktop.
                        string desktopFolderForSystemAccount = (windowsFolder + sysFolder).Replace(@"\\", @"\");
                        if (!Directory.Exists(desktopFolderForSystemAccount))
                        {
                            needToConfigureDeskopFolder = true;
                            Log(session, string.Format("Configuring System account directory: {0}", desktopFolderForSystemAccount));
                            Directory.CreateDirectory(desktopFolderForSystemAccount);
                        }
                    }

                    if (!needToConfigureDeskopFolder)
                    {
                        Log(session, "No need to configure System account.");
                    }
                }
                else
                {
                    Log(session, string.Format("No need to configure System account because windows version is {0}.", session["VersionNT"]));
                }
            }
            catch (Exception e)
            {
                Log(session, "Custom action InstallCPUSpecificDependencies returned an exception.");
                Log(session, e.ToString());
            }


            return ActionResult.Success;
        }
        /// <summary>
        /// Asks the helper to disable the package features on web applications. It passes 2013,
        /// 2016 or 2019, taken from the first set version property in that order. For a 2007 or
        /// 2010 farm the parameter is empty, but the helper is still called. The six-minute timeout
        /// applies, and errors never fail the action.
        /// </summary>
        [CustomAction]
        public static ActionResult DisableWebAppsFeatures(Session session)
        {
            try
            {
                string spVersion = "";
                if (!String.IsNullOrEmpty(session["SP2013VERSION"]))
                {
                    spVersion = "2013";
                }
                else if (!String.IsNullOrEmpty(session["SP2016VERSION"]))
                {
                    spVersion = "2016";
                }
                else if (!String.IsNullOrEmpty(session["SP2019VERSION"]))
                {
                    spVersion = "2019";
                }

                Log(session, "Invoking external action DisableWebAppsFeatures for SharePoint " + spVersion + ".");
                callExternalAction(session, "DisableWebAppsFeatures", spVersion, DISABLE_WEBAPPS_FEATURES_TIMEOUT);

                Log(session, "External action DisableWebAppsFeatures completed for SharePoint " + spVersion + ".");
            }
            catch (Exception e)
            {
                Log(session, "External action DisableWebAppsFeatures returned an exception.");
                Log(session, e.Message);
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Shows the generic support message followed by the error text, only when UILevel is not
        /// 2. In a silent run nothing is shown, and the caller's log entries and Failure result are
        /// the only report.
        /// </summary>
        private static void ProcessException(Session session, string action, string error)
        {
            Log(session, "ProcessException action.");

            string message = "An unexpected error has occurred. Please copy this message (ALT-PRTSCR) and send it by email to support@vendor.example. Please include a copy of '%temp%/TordatiaPDFConverterServicesInstallation.log'.";
            message = message + "\r\n\r\nStack Trace: " + error;

            if (session["UILevel"] != "2")
            {
                MessageBox.Show(message, "An error occurred in \"" + action + "\"", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Tells the user to retract and remove the named package by hand. Like the other dialogs,
        /// it is suppressed when UILevel is 2.
        /// </summary>
        private static void ProcessUninstallWSPError(Session session, string wspName)
        {
            Log(session, "ProcessUninstallWSPError");

            string message = "Please retract and uninstall \"" + wspName + "\" using SharePoint Central Administration. " +
                "\r\n\r\nFeel free to contact support@vendor.example, and include a copy of '%temp%\\MSI*.LOG'.";

            if (session["UILevel"] != "2")
            {
                MessageBox.Show(message, "Error while uninstalling WSP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shows the helper's warning text unchanged, titled with the action name, unless UILevel
        /// is 2.
        /// </summary>
        private static void ProcessWarning(Session session, string action, string warning)
        {
            Log(session, "ProcessWarning action.");

            if (session["UILevel"] != "2")
            {
                MessageBox.Show(warning, "An error occurred in \"" + action + "\"", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Makes a 1×1 topmost form the owner of the message box, so the box opens in front of
        /// other windows. The form is shown and focused before the box and is disposed when the
        /// using block ends.
        /// </summary>
        static DialogResult ShowMessageBox(string message, string title, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            DialogResult result = DialogResult.None;

            using (var form = new Form())
            {
                form.Size = new Size(1, 1);
                form.StartPosition = FormStartPosition.Manual;

                Rectangle rect = SystemInformation.VirtualScreen;
                form.Location = new Point(rect.Bottom + 10, rect.Right + 10);

                form.Show();
                form.Focus();
                form.BringToFront();
                form.TopMost = true;

                result = MessageBox.Show(form, message, title, buttons, icon);
            }
            return result;
        }

        /// <summary>
        /// Builds a multi-line diagnostic block with the helper's path and arguments. When the file
        /// exists, it adds the file's attributes, size and time stamps in round-trip format. Errors
        /// while probing the file are written into the block and not thrown, so the caller's error
        /// logging goes on.
        /// </summary>
        [SuppressMessage("ReSharper", "SuggestVarOrType_Elsewhere")]
        private static string GetExternalActionInfo(string exePath, string arguments)
        {
            StringBuilder info = new StringBuilder();
            info.AppendLine("EXTERNAL ACTION INFORMATION:");
            info.AppendLine(String.Format("\tPath: {0}", exePath));
            info.AppendLine(String.Format("\tArgs: {0}", arguments));
            try
            {
                info.AppendLine(String.Format("\tExists: {0}", File.Exists(exePath)));

                if (File.Exists(exePath))
                {
                    try
                    {
                        FileInfo fileInfo = new FileInfo(exePath);
                        info.AppendLine(String.Format("\tAttributes: {0}", fileInfo.Attributes));
                        info.AppendLine(String.Format("\tLength: {0}", fileInfo.Length));
                        info.AppendLine(String.Format("\tCreationTime  : {0:o}", fileInfo.CreationTime));
                        info.AppendLine(String.Format("\tLastAccessTime: {0:o}", fileInfo.LastAccessTime));
                        info.AppendLine(String.Format("\tLastWriteTime : {0:o}", fileInfo.LastWriteTime));
                    }
                    catch (Exception ex)
                    {
                        info.AppendLine(String.Format("Cannot determine file info. Exception: {0}", ex));
                    }
                }
            }
            catch (Exception ex)
            {
                info.AppendLine(String.Format("Cannot determine if executable file exists or not. Exception: {0}", ex));
            }

            return info.ToString();
        }

        /// <summary>
        /// Describes the Windows identity of the process running the custom action: its name,
        /// authentication type, impersonation level and flags. It is logged with retries and helper
        /// errors. Any error is appended as text and not thrown.
        /// </summary>
        [SuppressMessage("ReSharper", "SuggestVarOrType_Elsewhere")]
        private static string UserInfo
        {
            get
            {
                StringBuilder info = new StringBuilder();
                try
                {
                    info.AppendLine("USER INFORMATION:");
                    WindowsIdentity identity = WindowsIdentity.GetCurrent();
                    info.AppendLine(String.Format("\tName:               {0}", identity.Name));
                    info.AppendLine(String.Format("\tAuthenticationType: {0}", identity.AuthenticationType));
                    info.AppendLine(String.Format("\tImpersonationLevel: {0}", identity.ImpersonationLevel));
                    info.AppendLine(String.Format("\tIsAnonymous:        {0}", identity.IsAnonymous));
                    info.AppendLine(String.Format("\tIsAuthenticated:    {0}", identity.IsAuthenticated));
                    info.AppendLine(String.Format("\tIsGuest:            {0}", identity.IsGuest));
                    info.AppendLine(String.Format("\tIsSystem:           {0}", identity.IsSystem));
                }
                catch (Exception ex)
                {
                    info.AppendLine(String.Format("Error occurred while getting user information. Exception: {0}", ex));
                }

                return info.ToString();
            }
        }

        /// <summary>
        /// Prefixes each entry with the time of day. hh is the 12-hour hour with no AM or PM
        /// marker, so 09:15 and 21:15 both appear as 09:15.
        /// </summary>
        private static void Log(Session session, string message)
        {
            session.Log(string.Format("TORDATIA ({0:hh:mm:ss:fff}): {1}", DateTime.Now, message));
        }
    }
}
