/*
 * Application page listing every stored license in an SPGridView, with an edit link per row and an
 * Add button that leads to LicenseEditor.aspx. On every load, BindGridDataTable rebuilds a
 * DataTable from the store. BindData then either shows a no-licenses message or binds the table
 * through a DataView. The Sorting handler reorders that view using a column and direction kept in
 * view state. Grid columns are added only on the first request and are expected to persist across
 * postbacks.
 */
using System;
using System.Data;
using System.Reflection;
using Tordatia.SharePoint.Diagnostics;
using Tordatia.SharePoint.Common;
using System.Web.UI.WebControls;

namespace Tordatia.SharePoint.PDFEditor
{
    public class LicenseManager : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        protected Microsoft.SharePoint.WebControls.SPGridView licenseGrid;
        protected System.Web.UI.WebControls.Label labelErrorMessage;
        protected System.Web.UI.WebControls.Literal literalNoLicenses;
        protected System.Web.UI.WebControls.Literal literalIntroduction;
        protected System.Web.UI.WebControls.Label lblTordatiaVersion;
        protected System.Web.UI.HtmlControls.HtmlGenericControl sp2013AdditionalStyles;

        /// <summary>
        /// Both are rebuilt on each request. SortGrid relies on licenseDataView having been created
        /// by OnLoad earlier in the same request.
        /// </summary>
        private DataTable licenseTable;
        private DataView licenseDataView;

        /// <summary>
        /// Initializes a new instance of the LicenseManager class.
        /// </summary>
        public LicenseManager()
        {
        }

        /// <summary>
        /// Binding happens on every request, postbacks included, so the grid reflects the current
        /// store before any Sorting event runs.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            try
            {
                RenderTordatiaVersion();
                BindData();

                RenderAdditionalStyles();
            }
            catch (Exception ex)
            {
                ProcessError(ex);
            }
        }

        protected void btnAddLicense_OnClick(Object sender, System.EventArgs e)
        {
            try
            {
                // No licenseid is passed, so the editor opens in Add mode. Passing false avoids
                // aborting the request thread.
                Response.Redirect("LicenseEditor.aspx", false);
            }
            catch (Exception ex)
            {
                ProcessError(ex);
            }
        }


        private void BindGridDataTable()
        {
            licenseTable = new DataTable();

            licenseTable.Columns.Add("urlAccessory", typeof(string));
            licenseTable.Columns.Add("ID", typeof(string));
            licenseTable.Columns.Add("ADMIN_LICENSE_AUTHORITY", typeof(string));
            licenseTable.Columns.Add("ADMIN_LICENSE_REMARKS", typeof(string));

            LicenseStoreManager licenseStore = LicenseStoreManager.GetInstance();

            foreach (LicenseStoreEntry entry in licenseStore.LicenseStore.Entries)
            {
                AddLicenseArray(entry);
            }
        }

        private DataRow AddLicenseArray(LicenseStoreEntry entry)
        {
            // The link carries the entry's GUID as licenseid, which LicenseEditor reads to enter
            // Edit mode. This column has HtmlEncode turned off, so the anchor and image render as
            // markup.
            string urlAccessory = "<a class=\"managepolicyviewproperties\" href=\"LicenseEditor.aspx?licenseid=" + entry.ID.ToString() + "\"><img border='0' src='" + CompatibilityHelper.GetGenericLayoutPath("/images/fgimg.png") + "'></a>";

            // Values are added by position and must stay in the order of the columns created in
            // BindGridDataTable.
            return licenseTable.Rows.Add(new object[] {
                urlAccessory,
                entry.ID.ToString(),
                entry.AuthorityOrHost,
                entry.AdminRemarks
            });
        }

        private void BindData()
        {
            BindGridDataTable();

            // With no rows, the grid and introduction are hidden and no DataView is created, so
            // licenseDataView stays null for this request.
            if (licenseTable.Rows.Count == 0)
            {
                licenseGrid.Visible = false;
                literalIntroduction.Visible = false;
                literalNoLicenses.Visible = true;

            }
            else
            {
                //Add data rows to DataView

                licenseDataView = new DataView(licenseTable);

                licenseGrid.DataSource = licenseDataView;
                licenseGrid.AutoGenerateColumns = false;
                licenseGrid.AllowSorting = true;

                // The handler is attached on every load because the page object and its event
                // subscriptions are recreated for each request.
                licenseGrid.Sorting += new GridViewSortEventHandler(SortGrid);

                // Only need to add the columns on first load. On Sorting, it works well without additional setup.
                if (!IsPostBack)
                {
                    // Column for the Edit button.
                    BoundField tleColumn = new BoundField();
                    tleColumn.DataField = "urlAccessory";
                    tleColumn.HeaderText = string.Empty;
                    tleColumn.SortExpression = "urlAccessory";
                    tleColumn.HtmlEncode = false;
                    tleColumn.HeaderStyle.Width = new Unit("25px");
                    tleColumn.ItemStyle.Width = new Unit("25px");
                    licenseGrid.Columns.Add(tleColumn);

                    // Column for the License ID.
                    tleColumn = new BoundField();
                    tleColumn.DataField = "ID";
                    tleColumn.HeaderText = "ID";
                    tleColumn.SortExpression = "ID";
                    tleColumn.HtmlEncode = false;
                    tleColumn.HeaderStyle.Width = new Unit("200px");
                    tleColumn.ItemStyle.Width = new Unit("200px");
                    licenseGrid.Columns.Add(tleColumn);

                    tleColumn = new BoundField();
                    tleColumn.DataField = "ADMIN_LICENSE_AUTHORITY";
                    tleColumn.HeaderText = "ADMIN_LICENSE_AUTHORITY";
                    tleColumn.SortExpression = "ADMIN_LICENSE_AUTHORITY";
                    tleColumn.HtmlEncode = false;
                    tleColumn.HeaderStyle.Width = new Unit("200px");
                    tleColumn.ItemStyle.Width = new Unit("200px");
                    licenseGrid.Columns.Add(tleColumn);

                    // This column leaves HtmlEncode at its default, so remarks are encoded when
                    // rendered, unlike the three columns above.
                    tleColumn = new BoundField();
                    tleColumn.DataField = "ADMIN_LICENSE_REMARKS";
                    tleColumn.HeaderText = "ADMIN_LICENSE_REMARKS";
                    tleColumn.SortExpression = "ADMIN_LICENSE_REMARKS";
                    tleColumn.HeaderStyle.Width = new Unit("200px");
                    tleColumn.ItemStyle.Width = new Unit("200px");
                    licenseGrid.Columns.Add(tleColumn);
                }

                licenseGrid.DataBind();
            }

        }

        /// <summary>
        /// Clicking the same column again flips between ASC and DESC, while a different column
        /// starts at ASC. Example: clicking ID gives "ID ASC", clicking it again gives "ID DESC",
        /// then clicking the remarks column gives "ADMIN_LICENSE_REMARKS ASC". The result is
        /// DataView sort syntax, so each SortExpression must equal a DataTable column name.
        /// </summary>
        private void SortGrid(Object sender, GridViewSortEventArgs e)
        {

            string lastExp = string.Empty;
            if (ViewState["SortExpression"] != null)
            {
                lastExp = ViewState["SortExpression"].ToString();
            }

            string lastDir = "ASC";
            if (ViewState["SortDirection"] != null)
            {
                lastDir = ViewState["SortDirection"].ToString();
            }

            string dir = "ASC";

            if (e.SortExpression == lastExp)
            {
                dir = lastDir == "ASC" ? "DESC" : "ASC";
            }

            this.ViewState["SortExpression"] = e.SortExpression;
            this.ViewState["SortDirection"] = dir;

            licenseDataView.Sort = e.SortExpression + " " + dir;

            licenseGrid.DataBind();

        }

        private void RenderTordatiaVersion()
        {
            string version = ((AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(Assembly.GetCallingAssembly(), typeof(AssemblyFileVersionAttribute))).Version;
            string versionTemplate = ResourceManager.GetResourceString("EDITOR_VERSION");
            lblTordatiaVersion.Text = string.Format(versionTemplate, version);
        }

        /// <summary>
        /// Writes all exceptions to either the Windows Event Log or the UI.
        /// </summary>
        /// <param name="ex">exception to process</param>
        private void ProcessError(Exception ex)
        {

            // The error label is shown before logging, and its text is replaced only if logging
            // throws.
            try
            {
                labelErrorMessage.Visible = true;
                EventLog.WriteEntry(ex);
            }
            catch (Exception ex2)
            {
                string errorTemplate = ResourceManager.GetResourceString("UNHANDLED_ERROR");
                labelErrorMessage.Text = string.Format(errorTemplate, ex2.Message);
            }
        }

        private void RenderAdditionalStyles()
        {
            // Version 15 and above enable the extra style element; for earlier versions the
            // element keeps whatever Disabled value the page markup gives it.
            if (CompatibilityHelper.SharePointVersion >= 15)
            {
                sp2013AdditionalStyles.Disabled = false;
            }
        }
    }
}
