/*
 * Builds a farm description as XML in a fixed temp folder, writes a stub PDF for each library item
 * beside it and passes the file to SPFarm.Load, so each test starts from a farm that carries only
 * the properties it gives to Load. Both site collections have the same two users, but their
 * libraries differ in field shape. The docs library has a multi-value Topic and a taxonomy Region.
 * The other library has a single-value Topic, a multi-value Category and a text Region, which the
 * taxonomy copy tests depend on. As opens a site and web for a login, or elevated, and disposes
 * them after the action; PolicyApplies uses As to ask the open-event policy about item 1 of the
 * docs list.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Tordatia.SharePoint.DocumentConverter.PDF.Events;

namespace Tordatia.Tests.Settings
{
    /// <summary>
    /// A small farm file for the settings tests: site /sites/docs (alice, bob) whose sub web holds the library
    /// Documents with Contract.pdf (Topic: several terms, Category: one, Region: a term), and site /sites/other whose
    /// library holds Copy.pdf (Topic: one term, Category: several, Region: text).
    /// </summary>
    internal static class SettingsFarm
    {
        internal const string WebUrl = "http://localhost/sites/docs/sub";
        internal const string OtherUrl = "http://localhost/sites/other";
        internal const string Alice = @"CONTOSO\alice";
        internal const string Bob = @"CONTOSO\bob";
        /// <summary>
        /// Must stay equal to the id given to the docs list in Load, because tests and
        /// PolicyApplies look the list up by it.
        /// </summary>
        internal static readonly Guid ListId = new Guid("5a1e0000-0000-0000-0000-000000000001");
        internal static readonly Guid OtherListId = new Guid("5a1e0000-0000-0000-0000-000000000002");

        /// <summary>Writes and loads the farm; each property is "level|key|value" (level: farm, webapp, site, web, list).</summary>
        internal static void Load(params string[] properties)
        {
            // The folder is the same on every call, so each Load overwrites the farm.xml and the
            // stub files written by the call before it.
            string dir = Path.Combine(Path.GetTempPath(), "tordatia-settings-tests");
            // Splits at the first two bars only (count 3), so a value may contain '|'. For
            // example, "list|K|a|b" gives key K and value "a|b". An entry whose level matches none
            // of the five names is dropped, and one with fewer than three parts throws when its
            // level matches.
            Func<string, XElement[]> props = level => properties.Select(p => p.Split(new char[] { '|' }, 3)).Where(p => p[0] == level)
                .Select(p => new XElement("Property", new XAttribute("key", p[1]), new XAttribute("value", p[2]))).ToArray();
            // Places farm properties on Farm, webapp properties on the web application, site
            // properties on the root web /sites/docs, web properties on its sub web and list
            // properties on the docs list. The other site collection gets no properties.
            XElement farm = new XElement("Farm", props("farm"),
                new XElement("WebApplication", new XAttribute("name", "SharePoint - 80"), new XAttribute("url", "http://localhost"), props("webapp"),
                    Site("/sites/docs", new XElement("Web", new XAttribute("url", "/sites/docs"), props("site"),
                        new XElement("Web", new XAttribute("url", "/sites/docs/sub"), props("web"),
                            List(ListId, "docs", "Contract.pdf", true, props("list"), Value("Title", "Contract"), Value("Owner", "1;#Alice"),
                                Value("Topic", "Legal|0b1e0000-0000-0000-0000-000000000001;Finance|0b1e0000-0000-0000-0000-000000000002"),
                                Value("Category", "HR|0b1e0000-0000-0000-0000-000000000003"), Value("Region", "EMEA|0b1e0000-0000-0000-0000-000000000004"))))),
                    Site("/sites/other", new XElement("Web", new XAttribute("url", "/sites/other"), List(OtherListId, "other", "Copy.pdf", false)))));
            // These folder names match the folder attribute given to each list, and the item files
            // are written into them.
            foreach (string folder in new string[] { "docs", "other" })
            {
                Directory.CreateDirectory(Path.Combine(dir, folder));
            }
            File.WriteAllText(Path.Combine(dir, "docs", "Contract.pdf"), "%PDF-1.4");
            File.WriteAllText(Path.Combine(dir, "other", "Copy.pdf"), "%PDF-1.4");
            farm.Save(Path.Combine(dir, "farm.xml"));
            SPFarm.Load(Path.Combine(dir, "farm.xml"));
        }

        /// <summary>
        /// Produces the XML stored in a watermark SETTINGS property. For example, ("Text", "DRAFT")
        /// gives an ArrayOfWatermark holding one Watermark with WatermarkType="Text" and
        /// Content="DRAFT".
        /// </summary>
        internal static string Watermark(string type, string content)
        {
            return new XElement("ArrayOfWatermark", new XElement("Watermark", new XAttribute("WatermarkType", type), new XAttribute("Content", content))).ToString();
        }

        /// <summary>Runs the action on the web (WebUrl, or OtherUrl) as the login's user, or as the system account for null.</summary>
        internal static T As<T>(string login, Func<SPWeb, T> action, string url = WebUrl)
        {
            T result = default(T);
            if (login == null)
            {
                // With no login, the site is opened without a user token inside the elevated
                // block, so the action runs as the system account.
                SPSecurity.RunWithElevatedPrivileges(delegate { result = As(new SPSite(url), action); });
                return result;
            }
            // EnsureUser on the root web resolves the login to a user, and that user's token opens
            // a second SPSite as that user.
            SPUserToken token = new SPSite(url).RootWeb.EnsureUser(login).UserToken;
            return As(new SPSite(url, token), action);
        }

        /// <summary>What EditPDF asks: does a watermark or security policy of the list apply to Contract.pdf for the user.</summary>
        internal static bool PolicyApplies(string login, string fileName = "Contract.pdf")
        {
            return As(login, web =>
            {
                // The list is found by ListId, so this only works on the docs sub web, which is
                // the default url.
                SPList list = web.Lists[ListId];
                // Item 1 is Contract.pdf, and fileName is passed separately, so a test can ask
                // about another output name such as Contract.docx for the same item.
                return new PdfOperationPolicy(web, list, list.GetItemById(1), EventType.Open).ShouldApplyToFormat(fileName);
            });
        }

        /// <summary>
        /// Disposes the site and the web it opens once the action returns, and passes the action's
        /// result through unchanged.
        /// </summary>
        private static T As<T>(SPSite site, Func<SPWeb, T> action)
        {
            using (site)
            {
                // OpenWeb opens the web the site URL points at, for example /sites/docs/sub for
                // WebUrl.
                using (SPWeb web = site.OpenWeb())
                {
                    return action(web);
                }
            }
        }

        /// <summary>
        /// Both site collections get the same users with ids 1 and 2. Id 1 matches the "1;#Alice"
        /// Owner value that the [Me] filter test relies on.
        /// </summary>
        private static XElement Site(string path, XElement web)
        {
            return new XElement("Site", new XAttribute("url", "http://localhost" + path),
                new XElement("User", new XAttribute("id", 1), new XAttribute("login", Alice), new XAttribute("name", "Alice")),
                new XElement("User", new XAttribute("id", 2), new XAttribute("login", Bob), new XAttribute("name", "Bob")), web);
        }

        /// <summary>
        /// content mixes property arrays from props, which OfType&lt;XElement[]&gt; places on the
        /// List, with single Value elements, which go on item 1. multipleTopics true gives a
        /// multi-value Topic, a single-value Category and a taxonomy Region; false reverses the
        /// first two and makes Region text.
        /// </summary>
        private static XElement List(Guid id, string folder, string file, bool multipleTopics, params object[] content)
        {
            return new XElement("List", new XAttribute("id", id), new XAttribute("title", "Documents"), new XAttribute("url", "Shared Documents"),
                new XAttribute("folder", folder), new XAttribute("library", true), content.OfType<XElement[]>(),
                Field("Title", "Text", false), Field("Owner", "User", true),
                Field("Topic", "TaxonomyFieldType", multipleTopics), Field("Category", "TaxonomyFieldType", !multipleTopics),
                Field("Region", multipleTopics ? "TaxonomyFieldType" : "Text", false),
                new XElement("Item", new XAttribute("id", 1), new XAttribute("file", file), content.OfType<XElement>()));
        }

        private static XElement Field(string name, string type, bool multiple)
        {
            return new XElement("Field", new XAttribute("internalName", name), new XAttribute("type", type), new XAttribute("allowMultipleValues", multiple));
        }

        /// <summary>
        /// For taxonomy fields the text is "Label|termId", with several terms joined by ';'.
        /// </summary>
        private static XElement Value(string field, string value)
        {
            return new XElement("Value", new XAttribute("field", field), value);
        }
    }
}
