/*
 * Runs three scenarios against farms written by SettingsFarm.Load. The first flips only the open
 * watermark ENABLED flag and checks that the policy answer follows. The second copies taxonomy
 * values by file URL between the two site collections. The third reads farm, web application and
 * web settings inside a constructed HTTP request, setting HttpContext.Current itself and clearing
 * it in finally.
 */
using System.IO;
using System.Security.Principal;
using System.Web;
using Microsoft.SharePoint;
using Tordatia.SharePoint.DocumentConverter.SP2010;
using Tordatia.SharePoint.PDFEditor;
using Xunit;
using static Tordatia.Tests.Settings.SettingsFarm;

namespace Tordatia.Tests.Settings
{
    /// <summary>
    /// Taxonomy values, settings and the policy part of opening a PDF, through the classes the pages call, over a farm file.
    /// </summary>
    public class SettingsJobTests
    {
        [Fact]
        public void AnEnabledWatermarkMakesTheEditorReadOnly()
        {
            Load("list|PDFCONVERTER_WATERMARK_OPEN_ENABLED|True", "list|PDFCONVERTER_WATERMARK_OPEN_SETTINGS|" + Watermark("Text", "DRAFT"));
            Assert.True(PolicyApplies(Alice));

            // The settings are the same as the first Load except the ENABLED value, so the change
            // in the answer can only come from that flag.
            Load("list|PDFCONVERTER_WATERMARK_OPEN_ENABLED|False", "list|PDFCONVERTER_WATERMARK_OPEN_SETTINGS|" + Watermark("Text", "DRAFT"));
            Assert.False(PolicyApplies(Alice));
        }

        [Fact]
        public void TaxonomyValuesAreCopiedAcrossSiteCollections()
        {
            Load();
            // Source and target sit in different site collections, and the target's Topic is
            // single-value while its Category is multi-value.
            TaxonomyFieldHelper.CopyTaxonomyFields(WebUrl + "/Shared Documents/Contract.pdf", OtherUrl + "/Shared Documents/Copy.pdf");

            // The source keeps both its terms, which GetTaxonomyValues joins with ';'.
            Assert.Equal("Legal;Finance", As(Alice, web => TaxonomyFieldHelper.GetTaxonomyValues(web.Lists[ListId].GetItemById(1)["Topic"])));
            // Only the first of the two source terms fits the single-value Topic of the target.
            Assert.Equal("Legal", As(Alice, web => TaxonomyFieldHelper.GetTaxonomyValues(web.Lists[OtherListId].GetItemById(1)["Topic"]), OtherUrl));
            Assert.Equal("HR", As(Alice, web => TaxonomyFieldHelper.GetTaxonomyValues(web.Lists[OtherListId].GetItemById(1)["Category"]), OtherUrl));
        }

        [Fact]
        public void FarmWebApplicationAndWebSettingsDriveThePages()
        {
            // Each key sits at a different level: checkout at the farm, the decorator at the web
            // application and the skip list at the web.
            Load("farm|PDFCONVERTER_SP_SAVE_DISABLE_CHECKOUT|true", "webapp|PDFCONVERTER_SP_DECORATOR|a", "web|PDFCONVERTER_SP_SKIP_METADATA_FIELDS|Topic;Owner");
            // The request URL puts the page under the sub web's _layouts path, and the test relies
            // on SPContext.Current being derived from it.
            HttpContext.Current = new HttpContext(new HttpRequest("EditPDF.aspx", WebUrl + "/_layouts/15/Tordatia/EditPDF.aspx", string.Empty), new HttpResponse(TextWriter.Null));
            HttpContext.Current.User = new GenericPrincipal(new GenericIdentity(Alice), new string[0]);
            try
            {
                // The web application value "a" is expected back as "A".
                Assert.Equal("A", SharePointFileHelper.GetPrintQuality());
                // "owner" is found in "Topic;Owner", so the check ignores case, while Title, which
                // is not listed, is absent.
                Assert.True(new SkipMetaDataFieldNames().Contains("owner"));
                Assert.False(new SkipMetaDataFieldNames().Contains("Title"));

                SPFile file = SPContext.Current.Web.GetFile("Shared Documents/Contract.pdf");
                // The file is expected to end up checked out to the principal set on the context
                // above.
                SharePointFileHelper.CheckOutIfRequired(file);
                Assert.Equal(Alice, file.CheckedOutByUser.LoginName);
            }
            finally
            {
                // Cleared even after a failed assert, so later tests do not run inside this
                // request.
                HttpContext.Current = null;
            }
        }
    }
}
