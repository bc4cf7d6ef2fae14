/*
 * Checks the rules under the editor pages by calling the product classes in-process over a freshly
 * written pages farm: licence matching and the licence store, destination resolution and its
 * errors, saving with or without check-out, metadata copying on submit, and name tokens. `Load`
 * rewrites the farm from scratch for each test that needs one, optionally with extra farm
 * properties, and `As` runs code on the root web as a given login. Farm-backed tests therefore
 * start from the same files whatever an earlier test changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Tordatia.SharePoint.PDFEditor;
using Xunit;
using static Tordatia.Tests.Pages.PagesFarm;

namespace Tordatia.Tests.Pages
{
	/// <summary>
	/// The rules the page jobs rest on, through the classes the pages call, over the pages farm loaded in-process.
	/// </summary>
	public class PageRuleTests
	{
		/// <summary>
		/// Deletes the folder first, so each load starts from freshly written files and not from
		/// the last test's changes.
		/// </summary>
		private static string Load(params XElement[] farmProperties)
		{
			string dir = Path.Combine(Path.GetTempPath(), "tordatia-page-rules");
			if (Directory.Exists(dir))
			{
				Directory.Delete(dir, true);
			}
			string farmFile = Write(dir, 80, farmProperties);
			SPFarm.Load(farmFile);
			return farmFile;
		}

		/// <summary>
		/// Runs the action on the root web at port 80, the port `Load` writes the farm with.
		/// </summary>
		private static T As<T>(string login, Func<SPWeb, T> action)
		{
			return Settings.SettingsFarm.As(login, action, "http://127.0.0.1:80/");
		}

		/// <summary>
		/// A host without a port picks the ":443" entry over the port-less "host" entry; an unknown
		/// port falls to the host's ":*" entry, then to the wildcard domain entries in the same
		/// order, and a host of another domain gets the entry with an empty authority.
		/// </summary>
		[Theory]
		[InlineData("host.contoso.com", "host:443")]
		[InlineData("host.contoso.com:8080", "host:8080")]
		[InlineData("host.contoso.com:9090", "host:*")]
		[InlineData("www.contoso.com", "*.contoso.com")]
		[InlineData("www.contoso.com:8080", "*.contoso.com:8080")]
		[InlineData("www.contoso.com:9090", "*.contoso.com:*")]
		[InlineData("www.fabrikam.com", "any host")]
		public void LicenseMatcherPrefersExactHostAndPortThenWildcardsThenTheLicenseWithoutHost(string authority, string expected)
		{
			List<LicenseStoreEntry> licenses = new List<LicenseStoreEntry>();
			foreach (string[] entry in new string[][] { new[] { "", "any host" }, new[] { "*.contoso.com", "*.contoso.com" }, new[] { "*.contoso.com:*", "*.contoso.com:*" },
				new[] { "*.contoso.com:8080", "*.contoso.com:8080" }, new[] { "host.contoso.com", "host" }, new[] { "host.contoso.com:*", "host:*" },
				new[] { "host.contoso.com:8080", "host:8080" }, new[] { "host.contoso.com:443", "host:443" } })
			{
				licenses.Add(new LicenseStoreEntry { AuthorityOrHost = entry[0], License = entry[1] });
			}

			Assert.Equal(expected, LicenseMatcher.GetBestLicese(authority, licenses).License);
		}

		[Fact]
		public void LicenseStoreKeepsItsLicensesInTheFarmProperties()
		{
			// The farm file path is kept so the store can be read back from disk.
			string farmFile = Load();
			Guid id = Guid.NewGuid();
			new LicenseStoreManager(SPFarm.Local).AddLicense(new LicenseStoreEntry { ID = id, AuthorityOrHost = "intranet", License = "L/1", AdminRemarks = "HR" });

			// Reloading the farm from its file proves the entry was stored in the farm properties.
			LicenseStoreManager reloaded = new LicenseStoreManager(SPFarm.Load(farmFile));
			LicenseStoreEntry entry = reloaded.FindLicense(id);

			Assert.Equal("HR", entry.AdminRemarks);
			// Both lookups must return the same instance, and "intranet:8080" matches the entry
			// that has no port.
			Assert.Same(entry, reloaded.FindLicenseWithAuthorityOrHost("intranet"));
			Assert.Same(entry, reloaded.GetBestLicenseForAuthority("intranet:8080"));
			reloaded.DeleteLicense(id);
			Assert.Empty(new LicenseStoreManager(SPFarm.Load(farmFile)).LicenseStore.Entries);
			// Deleting an id that is no longer stored throws ArgumentException.
			Assert.Throws<ArgumentException>(() => reloaded.DeleteLicense(id));
		}

		/// <summary>
		/// ".PDF" becomes ".pdf"; "%2F" is decoded and the leading slash dropped while the token is
		/// kept and ".pdf" added; a null destination gives "Output.pdf" in the library root; a full
		/// URL of the same site is cut to its path.
		/// </summary>
		[Theory]
		[InlineData("Shared Documents/Output/Report.PDF", "Shared Documents/Output", "Report.pdf")]
		[InlineData("/Shared Documents%2FOutput/%FILENAME%", "Shared Documents/Output", "%FILENAME%.pdf")]
		[InlineData(null, "Shared Documents", "Output.pdf")]
		[InlineData("http://127.0.0.1:80/Shared Documents/Output/Report.pdf", "Shared Documents/Output", "Report.pdf")]
		public void DestinationIsAFolderAndAPdfName(string destination, string folderUrl, string fileName)
		{
			Load();
			string[] result = As(Alice, web =>
			{
				SPFolder folder;
				string name;
				SharePointFileHelper.ResolveDestination(destination, web, web.Lists[DocsId].GetItemById(Contract).File, out folder, out name);
				return new string[] { folder.Url, name };
			});

			Assert.Equal(new string[] { folderUrl, fileName }, result);
		}

		/// <summary>
		/// No source file is passed here, so only the folder checks decide the outcome.
		/// </summary>
		[Theory]
		[InlineData(Alice, "Shared Documents/Missing/x", ExceptionType.InvalidDestinationFolder)]
		[InlineData(Bob, "Shared Documents/Output/x", ExceptionType.UserDoesNotHaveRightsToDestinationFolder)]
		public void DestinationMustExistAndTakeTheUsersFiles(string login, string destination, ExceptionType error)
		{
			Load();
			TordatiaException ex = As(login, web => Assert.Throws<TordatiaException>(() =>
			{
				SPFolder folder;
				string name;
				SharePointFileHelper.ResolveDestination(destination, web, null, out folder, out name);
			}));

			Assert.Equal(error, ex.ExceptionType);
		}

		[Theory]
		[InlineData("Documents", null, false)]
		[InlineData("Forms", null, true)]
		[InlineData("Documents", "true", true)]
		public void SaveChecksOutWhenTheLibraryForcesItOrTheSettingSaysSo(string list, string setting, bool checkedOut)
		{
			// A null farm property adds nothing, because XElement ignores null content.
			Load(setting == null ? null : new XElement("Property", new XAttribute("key", "PDFCONVERTER_SP_SAVE_DISABLE_CHECKOUT"), new XAttribute("value", setting)));
			SPFile file = As(Alice, web =>
			{
				// Forms forces check-out on its only item; Documents uses the Save item.
				SPFile saved = web.Lists[list == "Forms" ? FormsId : DocsId].GetItemById(list == "Forms" ? 1 : Save).File;
				SharePointFileHelper.WriteFileContent(new MemoryStream(Encoding.ASCII.GetBytes("%PDF-1.4 saved")), saved);
				return saved;
			});

			// The content is written in every case; only the check-out state differs.
			Assert.Equal("%PDF-1.4 saved", Encoding.ASCII.GetString(file.OpenBinary()));
			Assert.Equal(checkedOut, file.CheckOutType != SPFile.SPCheckOutType.None);
		}

		[Theory]
		[InlineData(null, "Legal")]
		[InlineData("Department", null)]
		public void SubmittedFormGetsTheSourceMetadataLessTheSkippedFields(string skipped, string department)
		{
			// Without a skip list, Department is copied as "Legal"; skipping Department leaves it
			// null.
			Load(skipped == null ? null : new XElement("Property", new XAttribute("key", "PDFCONVERTER_SP_SKIP_METADATA_FIELDS"), new XAttribute("value", skipped)));
			SPListItem created = As(Alice, web =>
			{
				SPFile target = SharePointFileHelper.GetDestinationFile(web.GetFolder("Shared Documents/Output"), "Contract/filled.pdf");
				return SharePointFileHelper.UploadOutputFile(new MemoryStream(Encoding.ASCII.GetBytes("%PDF-1.4")), web, target, web.Lists[DocsId].GetItemById(Contract).File, true).Item;
			});

			// The '/' in the requested name "Contract/filled.pdf" becomes '_', and Title is still
			// copied from the source item.
			Assert.Equal("Shared Documents/Output/Contract_filled.pdf", created.File.Url);
			Assert.Equal("Contract", created["Title"]);
			Assert.Equal(department, created["Department"]);
		}

		[Fact]
		public void OutputNameTokensAreReplaced()
		{
			// %DATE% gives "2024-03-05" and %TIME% "14-30-00"; ReplaceSeparators then turns the
			// account's backslash into '_'.
			string name = PathTokens.ReplaceTemplateTokens("%FILENAME%-%USERNAME%-%ACCOUNTNAME%-%DATE%-%TIME%.pdf", "Contract.pdf", "Alice Smith", @"CONTOSO\alice", new DateTime(2024, 3, 5, 14, 30, 0));

			Assert.Equal("Contract-Alice Smith-CONTOSO_alice-2024-03-05-14-30-00.pdf", PathTokens.ReplaceSeparators(name));
			Assert.Equal("http://host:8080", PathTokens.GetSchemeAndAuthority("http://host:8080/sites/docs/Contract.pdf"));
		}
	}
}
