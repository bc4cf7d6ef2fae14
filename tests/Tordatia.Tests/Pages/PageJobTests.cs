/*
 * Drives the editor and licence pages over HTTP through a shared site host, one test per job:
 * opening a PDF, refusing or opening read-only, saving, submitting a filled form, and listing,
 * adding, editing and deleting licences. Documents are picked by the list ids and item numbers of
 * `PagesFarm`, and the checks read rendered page text, response headers, status codes and the
 * files the farm keeps on disk. Tests that change state work on their own items (Save, the Output
 * folder, a new licence), so the shared host's other documents stay as the farm wrote them.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using static Tordatia.Tests.Pages.PagesFarm;

namespace Tordatia.Tests.Pages
{
	/// <summary>
	/// One test per page job (open, save, submit, License Manager, License Editor), over HTTP against the site host.
	/// </summary>
	public class PageJobTests : IClassFixture<SiteHostFixture>
	{
		/// <summary>
		/// Every page of the product is reached under this layouts path.
		/// </summary>
		private const string Layouts = "/_layouts/15/Tordatia/";
		/// <summary>
		/// xUnit builds one fixture for the whole class, so every test here talks to the same
		/// running host.
		/// </summary>
		private readonly SiteHostFixture host;

		public PageJobTests(SiteHostFixture host)
		{
			this.host = host;
		}

		/// <summary>
		/// Builds the editor URL for an item; without a list the Documents library is used, so
		/// Edit(5) gives
		/// "/_layouts/15/Tordatia/EditPDF.aspx?ListId=d0c50000-0000-0000-0000-000000000001&amp;ItemId=5&amp;Source=/Shared%20Documents".
		/// </summary>
		private static string Edit(int item, string list = null)
		{
			return string.Format("{0}EditPDF.aspx?ListId={1}&ItemId={2}&Source=/Shared%20Documents", Layouts, list ?? DocsId.ToString(), item);
		}

		[Fact]
		public void OpenPdfForEditing()
		{
			string page = host.Get(Edit(Contract), Alice);

			// The document URL is written into the page script with spaces encoded as '+', while
			// the source page URL just below keeps its space.
			Assert.Contains("documentUrl: \"/Shared+Documents/Contract.pdf\"", page);
			// The licence reaches the page URL-encoded as a "license=" parameter, so its '/'
			// appears as %2F.
			Assert.Contains("license: \"license=L%2Fport\"", page);
			Assert.Contains("userName: \"Alice Smith\"", page);
			// The account name is escaped for a script string, so its single backslash shows up
			// twice in the page.
			Assert.Contains("principalName: \"CONTOSO\\\\alice\"", page);
			Assert.Contains("sourcePageUrl: \"/Shared Documents\"", page);
			Assert.Contains("readOnly: false", page);
			// Only the shape of the DocumentInfo hidden field is checked: text, a number and a
			// fixed last part.
			Assert.Matches("name=\"DocumentInfo\" value=\"[^\"]+:[0-9]+:21\"", page);
		}

		/// <summary>
		/// The four refusals are a null list id, a list that is not a library, a non-PDF item, and
		/// an old browser user agent.
		/// </summary>
		[Theory]
		[InlineData("EditPDF.aspx?ListId=null&ItemId=1", null, "Please select a PDF document")]
		[InlineData("EditPDF.aspx?ListId=" + "d0c50000-0000-0000-0000-000000000003&ItemId=1", null, "only opens documents of a document library")]
		[InlineData("EditPDF.aspx?ListId=" + "d0c50000-0000-0000-0000-000000000001&ItemId=3", null, "Files of type '.txt' cannot be edited")]
		[InlineData("EditPDF.aspx?ListId=" + "d0c50000-0000-0000-0000-000000000001&ItemId=1", "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1)", "Internet Explorer is not supported")]
		public void RefusesWithAMessageOnThePage(string page, string agent, string message)
		{
			// A null agent leaves the fixture's default user agent in place.
			string body = host.Get(Layouts + page, Alice, agent);

			// The message is read from the text of the lblErrorMessage element, and the editor
			// script must not be rendered at all.
			Assert.Contains(message, Regex.Match(body, "id=\"lblErrorMessage\"[^>]*>([^<]*)").Groups[1].Value);
			Assert.DoesNotContain("tordatiaEditor", body);
		}

		[Fact]
		public void RefusesWhenTheFeatureIsNotActivated()
		{
			// The site /sites/other does not have the feature, which fails the whole request with
			// status 500 instead of a message on the page.
			HttpResponseMessage response = host.Send("/sites/other" + Edit(1, OtherId.ToString()), Alice);

			Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
			Assert.Contains("The Tordatia PDF Editor feature is not activated", response.Content.ReadAsStringAsync().Result);
		}

		/// <summary>
		/// The user without edit rights is refused by permission, while the checked-out item is
		/// refused because another user holds it.
		/// </summary>
		[Theory]
		[InlineData(Bob, Contract, "You do not have the permission to change this document")]
		[InlineData(Alice, Locked, "is checked out by CONTOSO\\\\bob since")]
		public void OpensReadOnlyWithAMessage(string user, int item, string message)
		{
			string page = host.Get(Edit(item), user);

			Assert.Contains("readOnly: true", page);
			// The message is taken from the startupMessage script string.
			Assert.Contains(message, Regex.Match(page, "startupMessage: \"(.*)\"").Groups[1].Value);
		}

		[Fact]
		public void SaveReplacesTheFileWhenTheStampIsCurrent()
		{
			byte[] edited = Encoding.ASCII.GetBytes("%PDF-1.4 edited");

			// The stale stamp must be rejected before the real save, so the file is only changed
			// by the second request.
			HttpResponseMessage stale = host.PostBack(Edit(Save), Alice, edited, "Command=Save", "DocumentInfo=stale");
			HttpResponseMessage saved = host.PostBack(Edit(Save), Alice, edited, "Command=Save");

			Assert.Equal("DocumentChangedSinceLoad", SiteHostFixture.Header(stale, "ActionResult"));
			Assert.Equal("OK", SiteHostFixture.Header(saved, "ActionResult"));
			// The new stamp is checked only by its last part.
			Assert.EndsWith(":15", SiteHostFixture.Header(saved, "NewDocumentInfo"));
			Assert.Equal("%PDF-1.4 edited", File.ReadAllText(host.FarmPath("docs", "Save.pdf")));
			// After the successful save, a user without edit rights gets a plain Error result.
			Assert.Equal("Error", SiteHostFixture.Header(host.PostBack(Edit(Save), Bob, edited, "Command=Save"), "ActionResult"));
		}

		[Fact]
		public void SubmitWritesTheFilledFormToItsDestination()
		{
			// The destination "/Shared Documents/Output/%FILENAME%-%ACCOUNTNAME%" becomes
			// "Output/Contract-CONTOSO_alice.pdf": the file name loses its extension, the
			// backslash in the account becomes '_', and ".pdf" is added.
			HttpResponseMessage response = host.PostBack(Edit(Contract), Alice, Encoding.ASCII.GetBytes("%PDF-1.4 filled"), "Command=SubmitPDFForm");

			Assert.Equal("OK", SiteHostFixture.Header(response, "ActionResult"));
			Assert.Equal("%PDF-1.4 filled", File.ReadAllText(host.FarmPath("docs", "Output", "Contract-CONTOSO_alice.pdf")));
		}

		/// <summary>
		/// The rows cover a destination folder that does not exist, a user who may not add items, a
		/// path of 250 'x' characters, and a destination that resolves to the source file itself.
		/// </summary>
		[Theory]
		[InlineData(Alice, NoFolder, "Destination folder '/Shared Documents/Missing' does not exist.")]
		[InlineData(Bob, Contract, "You do not have the permission to add documents to the destination folder.")]
		[InlineData(Alice, Long, "The final destination path is too long.")]
		[InlineData(Alice, Self, "The destination of the submitted form would overwrite the source document. Please notify your administrator.")]
		public void SubmitAnswersErrorHeaders(string user, int item, string error)
		{
			HttpResponseMessage response = host.PostBack(Edit(item), user, Encoding.ASCII.GetBytes("%PDF-1.4 filled"), "Command=SubmitPDFForm");

			Assert.Equal("Error", SiteHostFixture.Header(response, "ActionResult"));
			// StartsWith is used because the Error header may carry more text after the message.
			Assert.StartsWith(error, SiteHostFixture.Header(response, "Error"));
		}

		[Fact]
		public void LicenseManagerListsTheLicenses()
		{
			string page = host.Get(Layouts + "LicenseManager.aspx");
			// Matches a licence row whose edit link carries a 36-character id, repeated in the
			// next cell through the backreference \2, followed by the authority 127.0.0.1.
			Match link = Regex.Match(page, "href=\"(LicenseEditor\\.aspx\\?licenseid=([0-9a-f-]{36}))\"><img[^>]*></a></td><td[^>]*>\\2</td><td[^>]*>127\\.0\\.0\\.1</td>");
			// The add button answers with a redirect to the empty editor.
			HttpResponseMessage add = host.PostBack(Layouts + "LicenseManager.aspx", Alice, null, "btnAddLicense=Add license");

			Assert.Contains("value=\"host\"", host.Get(Layouts + link.Groups[1].Value));
			Assert.Equal(Layouts + "LicenseEditor.aspx", add.Headers.Location.OriginalString);
			Assert.Contains(string.Format("<td style=\"width:200px;\">127.0.0.1:{0}</td>", host.Port), page);
			Assert.Contains("<td style=\"width:200px;\">127.0.0.1</td><td style=\"width:200px;\">host</td>", page);
			Assert.Contains("Sort$ADMIN_LICENSE_AUTHORITY", page);
			Assert.Contains("Tordatia PDF Editor version 1.0.6.6", page);
			Assert.DoesNotContain("No licences have been added.", page);
		}

		[Fact]
		public void LicenseEditorAddsEditsAndDeletesALicense()
		{
			string add = Layouts + "LicenseEditor.aspx?returnurl=LicenseManager.aspx";
			HttpResponseMessage added = host.PostBack(add, Alice, null, "txtAuthorityOrHost=*.contoso.com", "txtRemarks=Contoso", "txtLicense=L/contoso", "btnSaveTop=Save");
			// The second add uses the same authority, so the page stays on the editor with the
			// duplicate error in its body rather than redirecting.
			string duplicate = host.PostBack(add, Alice, null, "txtAuthorityOrHost=*.contoso.com", "txtLicense=L/other", "btnSaveTop=Save").Content.ReadAsStringAsync().Result;
			// The new licence's id is read from its manager row so it can be edited and deleted.
			string id = Regex.Match(host.Get(Layouts + "LicenseManager.aspx"), "([0-9a-f-]{36})</td><td[^>]*>\\*\\.contoso\\.com<").Groups[1].Value;
			string edit = Layouts + "LicenseEditor.aspx?returnurl=LicenseManager.aspx&licenseid=" + id;
			host.PostBack(edit, Alice, null, "txtAuthorityOrHost=*.contoso.com", "txtRemarks=Contoso edited", "txtLicense=L/contoso2", "btnSaveTop=Save");
			string edited = host.Get(edit);
			// Without a returnurl, deleting redirects to "/".
			HttpResponseMessage deleted = host.PostBack(Layouts + "LicenseEditor.aspx?licenseid=" + id, Alice, null, "btnDeleteTop=Delete");

			Assert.Equal(HttpStatusCode.Found, added.StatusCode);
			Assert.Equal(Layouts + "LicenseManager.aspx", added.Headers.Location.OriginalString);
			Assert.Contains("LICENSE_DUPLICATE_AUTHORITY", duplicate);
			Assert.Contains("value=\"Contoso edited\"", edited);
			Assert.Contains("L/contoso2</textarea>", edited);
			Assert.Equal(HttpStatusCode.Found, deleted.StatusCode);
			Assert.Equal("/", deleted.Headers.Location.OriginalString);
			Assert.DoesNotContain(id, host.Get(Layouts + "LicenseManager.aspx"));
		}
	}
}
