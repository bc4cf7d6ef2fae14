/*
 * Writes the farm description the page tests load: one web application with a root site that has
 * the feature and a site without it, their users, lists, items and field values, as a single XML
 * file. Every item with a file also gets a small file on disk under its list's folder, so the
 * pages can open, overwrite and create real documents. The ids and item numbers declared here are
 * the ones the tests use to pick lists and documents, so changing one means changing the tests
 * that use it.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace Tordatia.Tests.Pages
{
	/// <summary>
	/// The farm of the page tests: web application http://127.0.0.1:PORT, root site (feature activated; alice may add
	/// items, bob may not) with the library Documents (docs), the forced check-out library Forms (forms) and the list
	/// Tasks; site /sites/other without the feature, whose library Documents (other) holds Copy.pdf.
	/// </summary>
	internal static class PagesFarm
	{
		/// <summary>
		/// These logins are written with the same backslash that appears, escaped, in the page
		/// assertions.
		/// </summary>
		internal const string Alice = @"CONTOSO\alice";
		internal const string Bob = @"CONTOSO\bob";
		/// <summary>
		/// The four list ids share a prefix; TasksId is the only list that is not a library.
		/// </summary>
		internal static readonly Guid DocsId = new Guid("d0c50000-0000-0000-0000-000000000001");
		internal static readonly Guid FormsId = new Guid("d0c50000-0000-0000-0000-000000000002");
		internal static readonly Guid TasksId = new Guid("d0c50000-0000-0000-0000-000000000003");
		internal static readonly Guid OtherId = new Guid("d0c50000-0000-0000-0000-000000000004");

		/// <summary>Item ids in Documents.</summary>
		internal const int Contract = 1, Notes = 3, Locked = 4, Save = 5, NoFolder = 6, Self = 7, Long = 8;

		/// <summary>Writes the farm file and its files into the folder; returns the farm file.</summary>
		internal static string Write(string dir, int port, params XElement[] farmProperties)
		{
			string url = "http://127.0.0.1:" + port;
			// FormDestination is the URL field that holds each item's submit destination.
			XElement[] docFields = { Field("Title", "Title", "Text"), Field("Owner0", "Owner", "User"), Field("Department", "Department", "Text"),
				Field("FormDestination", "Parent Folder for Realtime Conversion", "URL") };
			// Farm properties sit directly under Farm, and only the root site carries the feature
			// element.
			XElement farm = new XElement("Farm", farmProperties,
				new XElement("WebApplication", new XAttribute("name", "Pages"), new XAttribute("url", url),
					new XElement("Site", new XAttribute("url", url + "/"),
						new XElement("Feature", new XAttribute("id", "d1aaa68a-91c5-42ed-8908-7e18633f7c07"), new XAttribute("name", "Tordatia PDF Editor")),
						Users(),
						new XElement("Web", new XAttribute("url", "/"),
							List(DocsId, "Documents", "Shared Documents", "docs", false, docFields,
								Item(Contract, "Contract.pdf", "/Shared Documents/Output/%FILENAME%-%ACCOUNTNAME%", new XElement("Value", new XAttribute("field", "Title"), "Contract"),
									new XElement("Value", new XAttribute("field", "Department"), "Legal"), new XElement("Value", new XAttribute("field", "Owner"), "1;#Alice Smith")),
								new XElement("Item", new XAttribute("id", 2), new XAttribute("folder", "Output")),
								Item(Notes, "Notes.txt", null),
								Item(Locked, "Locked.pdf", null, new XElement("CheckOut", new XAttribute("user", Bob))),
								Item(Save, "Save.pdf", null),
								Item(NoFolder, "NoFolder.pdf", "/Shared Documents/Missing/x"),
								Item(Self, "Self.pdf", "/Shared Documents/Self"),
								Item(Long, "Long.pdf", "/Shared Documents/Output/" + new string('x', 250))),
							List(FormsId, "Forms", "Forms", "forms", true, null, Item(1, "Forced.pdf", null)),
							new XElement("List", new XAttribute("id", TasksId), new XAttribute("title", "Tasks"), new XAttribute("url", "Lists/Tasks"), new XAttribute("library", false),
								new XElement("Item", new XAttribute("id", 1))))),
					new XElement("Site", new XAttribute("url", url + "/sites/other"), Users(),
						new XElement("Web", new XAttribute("url", "/sites/other"),
							List(OtherId, "Documents", "Shared Documents", "other", false, docFields, Item(1, "Copy.pdf", null))))));
			// One folder per library, named by each list's "folder" attribute.
			foreach (string folder in new string[] { "docs", "forms", "other" })
			{
				Directory.CreateDirectory(Path.Combine(dir, folder));
			}
			// Item 2 is a folder and the Tasks item has no file, so neither gets a disk file; a
			// PDF gets "%PDF-1.4 " plus its name, so Contract.pdf holds "%PDF-1.4 Contract.pdf".
			foreach (XElement item in farm.Descendants("Item"))
			{
				string file = (string)item.Attribute("file");
				if (file != null)
				{
					// The parent of an item with a file is always a library element, which has the
					// folder attribute.
					string folder = (string)item.Parent.Attribute("folder");
					File.WriteAllText(Path.Combine(dir, folder, file), file.EndsWith(".pdf") ? "%PDF-1.4 " + file : "notes");
				}
			}
			string farmFile = Path.Combine(dir, "farm.xml");
			farm.Save(farmFile);
			return farmFile;
		}

		/// <summary>
		/// Both sites get the same two users; only the first may add items.
		/// </summary>
		private static XElement[] Users()
		{
			return new XElement[] {
				new XElement("User", new XAttribute("id", 1), new XAttribute("login", Alice), new XAttribute("name", "Alice Smith"), new XAttribute("addItems", true)),
				new XElement("User", new XAttribute("id", 2), new XAttribute("login", Bob), new XAttribute("name", "Bob Jones"), new XAttribute("addItems", false)) };
		}

		/// <summary>
		/// Every list built here is a library; the Tasks list is built separately with library
		/// false.
		/// </summary>
		private static XElement List(Guid id, string title, string url, string folder, bool forceCheckout, XElement[] fields, params XElement[] items)
		{
			return new XElement("List", new XAttribute("id", id), new XAttribute("title", title), new XAttribute("url", url), new XAttribute("folder", folder),
				new XAttribute("library", true), new XAttribute("forceCheckout", forceCheckout), fields, items);
		}

		private static XElement Field(string internalName, string title, string type)
		{
			return new XElement("Field", new XAttribute("internalName", internalName), new XAttribute("title", title), new XAttribute("type", type));
		}

		/// <summary>
		/// Items without a destination get no FormDestination value, because XElement ignores the
		/// null content.
		/// </summary>
		private static XElement Item(int id, string file, string destination, params XElement[] content)
		{
			return new XElement("Item", new XAttribute("id", id), new XAttribute("file", file), content,
				destination == null ? null : new XElement("Value", new XAttribute("field", "FormDestination"), destination));
		}
	}
}
