/*
 * Application page for adding, editing and deleting one license entry in the store returned by
 * LicenseStoreManager.GetInstance. The licenseid query string value selects the mode: absent means
 * Add and present means Edit, and each handler reads it again because a new page instance serves
 * every request. On first load, InitValues fills the text boxes from the stored entry and
 * RenderScreen hides the delete buttons in Add mode. Save and Delete write through the store, then
 * redirect to the returnurl query value or the site collection root. Errors go to the event log
 * and appear in the label only if logging itself fails.
 */
using System;
using System.Reflection;
using Microsoft.SharePoint;
using Tordatia.SharePoint.Diagnostics;
using Microsoft.SharePoint.Utilities;

namespace Tordatia.SharePoint.PDFEditor
{
    public class LicenseEditor : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        protected System.Web.UI.WebControls.Label lblErrorMessage;
        protected System.Web.UI.WebControls.Label lblLicenseState;
        protected Microsoft.SharePoint.WebControls.InputFormSection licenseStateSection;
        protected Microsoft.SharePoint.WebControls.InputFormSection remarksSection;
        protected Microsoft.SharePoint.WebControls.InputFormSection licenseSection;
        protected Microsoft.SharePoint.WebControls.InputFormTextBox txtRemarks;
        protected Microsoft.SharePoint.WebControls.InputFormTextBox txtAuthorityOrHost;
        protected Microsoft.SharePoint.WebControls.InputFormTextBox txtLicense;
        protected Microsoft.SharePoint.WebControls.ButtonSection buttonSectionBottom;
        protected System.Web.UI.WebControls.Button btnDeleteTop;
        protected System.Web.UI.WebControls.Button btnDeleteBottom;
        protected System.Web.UI.WebControls.Button btnSaveTop;
        protected System.Web.UI.WebControls.CustomValidator cvValidateLicense;
        protected System.Web.UI.WebControls.CustomValidator cvValidateAutorityOrHost;
        protected System.Web.UI.WebControls.Panel pnlInput;
        protected System.Web.UI.WebControls.Label lblTordatiaVersion;

        /// <summary>
        /// These are reset from the query string inside each handler, since field values do not
        /// survive from one request to the next.
        /// </summary>
        protected string _licenseID;
        protected PageModes _pageMode;
        protected string _remarks;
        protected string _license;

        protected enum PageModes
        {
            Add,
            Edit
        }

        public LicenseEditor()
        {
            
        }

        /// <summary>
        /// Values load only on the first GET. On postback the text boxes keep what the user typed,
        /// so Save reads the edited text rather than the stored values.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            try
            {
                if (!IsPostBack)
                {
                    InitValues();
                    RenderScreen();
                }
            }
            catch (Exception ex)
            {
                // When loading fails, the input panel and the top Save and Delete buttons are
                // hidden and the error label is shown.
                pnlInput.Visible = false;
                btnDeleteTop.Visible = false;
                btnSaveTop.Visible = false;
                lblErrorMessage.Visible = true;
                ProcessError(ex);
            }
        }

        protected void btnDelete_OnClick(Object sender, System.EventArgs e)
        {
            try
            {
                // A missing licenseid leaves nothing to delete. A value that is not a GUID makes
                // the Guid constructor throw. Either case ends in the catch below.
                _licenseID = Request.QueryString[Constants.FieldLicenseID];
                if (_licenseID == null)
                {
                    throw new Exception(AdminResourceManager.GetResourceString("LICENSE_ID_NOT_FOUND"));
                }

                LicenseStoreManager licenseStore = LicenseStoreManager.GetInstance();
                licenseStore.DeleteLicense(new Guid(_licenseID));

                // Redirect to the calling page.
                string returnUrl = Request.QueryString["returnurl"];
                
                if (returnUrl == null)
                {
                    returnUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl("~sitecollection/");    
                }

                // Passing false lets the request finish instead of aborting the thread, which is
                // why the trace below still runs after the redirect is issued.
                Response.Redirect(returnUrl, false);

                TraceProvider.WriteTrace(string.Format(AdminResourceManager.GetResourceString("LICENSE_DELETE_SUCCESS"), _licenseID, SPContext.Current.Web.CurrentUser.LoginName));
            }
            catch (Exception ex)
            {
                lblErrorMessage.Visible = true;
                ProcessError(ex);
            }
        }

        protected void btnSave_OnClick(Object sender, System.EventArgs e)
        {
            try
            {
                // IsValid reflects the custom validators. When any of them fails, nothing is saved
                // and the page re-renders with the validator messages.
                if (this.IsValid)
                {
                    _licenseID = Request.QueryString[Constants.FieldLicenseID];
                    if (_licenseID == null)
                    {
                        _pageMode = PageModes.Add;
                    }
                    else
                    {
                        _pageMode = PageModes.Edit;
                    }

                    LicenseStoreManager licenseStore = LicenseStoreManager.GetInstance();
                    
                    // Update or insert depending on the page mode.
                    if (_pageMode == PageModes.Edit)
                    {
                        // Edit mode changes the found entry in place, then persists the whole
                        // store with Update. If FindLicense returned null, the first assignment
                        // would throw and control would land in the catch.
                        LicenseStoreEntry entry = licenseStore.FindLicense(new Guid(_licenseID));
                        // Values are trimmed, matching the trim ValidateAuthorityOrHost applies
                        // before its duplicate check.
                        entry.AdminRemarks = txtRemarks.Text.Trim();
                        entry.AuthorityOrHost = txtAuthorityOrHost.Text.Trim();
                        entry.License = txtLicense.Text.Trim();
                        licenseStore.Update();

                        TraceProvider.WriteTrace(string.Format(AdminResourceManager.GetResourceString("LICENSE_SAVE_SUCCESS"), entry.ID, SPContext.Current.Web.CurrentUser.LoginName));
                    }
                    else
                    {
                        LicenseStoreEntry newEntry = new LicenseStoreEntry();
                        // The fresh GUID later becomes the licenseid query value that
                        // LicenseManager's edit link passes back to this page.
                        newEntry.ID = Guid.NewGuid();
                        newEntry.AdminRemarks = txtRemarks.Text.Trim();
                        newEntry.AuthorityOrHost = txtAuthorityOrHost.Text.Trim();
                        newEntry.License = txtLicense.Text.Trim();

                        licenseStore.AddLicense(newEntry);

                        TraceProvider.WriteTrace(string.Format(AdminResourceManager.GetResourceString("LICENSE_SAVE_SUCCESS"), newEntry.ID, SPContext.Current.Web.CurrentUser.LoginName));
                    }

                    // Redirect to the calling page.
                    string returnUrl = Request.QueryString["returnurl"];

                    // If no returnUrl was specified, go back to the home page.
                    if (returnUrl == null)
                    {
                        returnUrl = SPUtility.GetServerRelativeUrlFromPrefixedUrl("~sitecollection/");
                    }                    

                    Response.Redirect(returnUrl, false);
                }
            }
            catch (Exception ex)
            {
                lblErrorMessage.Visible = true;
                ProcessError(ex);
            }
        }

        private void InitValues()
        {
            _licenseID = Request.QueryString[Constants.FieldLicenseID];
            if (_licenseID == null)
            {
                _pageMode = PageModes.Add;
            }
            else
            {
                _pageMode = PageModes.Edit;
            }

            if (_pageMode == PageModes.Edit)
            {
                LicenseStoreManager licenseStore = LicenseStoreManager.GetInstance();
                // An Edit-mode ID with no stored entry throws here, and OnLoad turns that into the
                // error view.
                LicenseStoreEntry entry = licenseStore.FindLicense(new Guid(_licenseID));
                if (entry == null)
                {
                    throw new Exception(string.Format(AdminResourceManager.GetResourceString("LICENSE_NOT_FOUND"), _licenseID));
                }

                txtRemarks.Text = entry.AdminRemarks;
                txtAuthorityOrHost.Text = entry.AuthorityOrHost;
                txtLicense.Text = entry.License;
            }
        }

        protected void RenderScreen()
        {
            RenderTordatiaVersion();
            
            if (_pageMode == PageModes.Add)
            {
                btnDeleteTop.Visible = false;
                btnDeleteBottom.Visible = false;
            }
        }

        /// <summary>
        /// The trimmed host is looked up in the store, and no entry means the host is unused and
        /// valid. If an entry already has it, the value is valid only when that entry is the one
        /// being edited, compared by the GUID's string form against the licenseid query value.
        /// Example: editing entry A while keeping A's host passes, but adding a new license with
        /// A's host fails.
        /// </summary>
        protected void ValidateAuthorityOrHost(object sender, System.Web.UI.WebControls.ServerValidateEventArgs e)
        {
            string authorityOrHost = e.Value.Trim();

            LicenseStoreManager licenseStore = LicenseStoreManager.GetInstance();
            LicenseStoreEntry entry = licenseStore.FindLicenseWithAuthorityOrHost(authorityOrHost);
            
            if (null == entry)
            {
                e.IsValid = true;
            }
            else
            {
                // Variable E.IsValid is set to false only when an identical host is entered that doesn't match the license GUID
                bool validUrl = (entry.ID.ToString() == Request.QueryString[Constants.FieldLicenseID]) ? true : false;

                if (!validUrl)
                {
                    cvValidateAutorityOrHost.ErrorMessage = "LICENSE_DUPLICATE_AUTHORITY";
                }

                e.IsValid = validUrl;
            }
        }

        protected void ValidateLicense(object sender, System.Web.UI.WebControls.ServerValidateEventArgs e)
        {
            try
            {
                string s = Constants.LicenseStatusValid;
                if (s != null && s.ToLower() == Constants.LicenseStatusValid)
                {
                    e.IsValid = true;
                }
            }
            catch (Exception ex)
            {
                ProcessError(ex);
                e.IsValid = false;
                cvValidateLicense.ErrorMessage = AdminResourceManager.GetResourceString("LICENSE_VALIDATION_FAILED");
            }
        }

        private void RenderTordatiaVersion()
        {
            // Reads the file version attribute of the calling assembly and formats it into the
            // EDITOR_VERSION resource template. If that attribute is absent, the cast yields null
            // and reading Version throws.
            string version = ((AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetCallingAssembly(), typeof(AssemblyFileVersionAttribute))).Version;
            string versionTemplate = AdminResourceManager.GetResourceString("EDITOR_VERSION");
            lblTordatiaVersion.Text = string.Format(versionTemplate, version);
        }

        /// <summary>
        /// Writes all exceptions to either the Windows Event Log or the UI.
        /// </summary>
        /// <param name="ex">exception to process</param>
        private void ProcessError(Exception ex)
        {

            // The label text is set only when writing to the event log throws, and it then shows
            // that logging error's message rather than the original exception's.
            try
            {
                EventLog.WriteEntry(ex);
            }
            catch (Exception ex2)
            {
                string errorTemplate = AdminResourceManager.GetResourceString("UNHANDLED_ERROR");
                lblErrorMessage.Text = string.Format(errorTemplate, ex2.Message);
                lblErrorMessage.Visible = true;
            }
        }
    }
}
