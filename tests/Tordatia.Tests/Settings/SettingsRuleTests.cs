/*
 * Pins the rules the settings jobs rest on, with each test writing its own farm through
 * SettingsFarm.Load. One test covers how HierarchicalConfig resolves a key across farm, site, web
 * and list, and another how ConfigSettingSerializer turns values into strings and back. Several
 * cover whether PdfOperationPolicy applies to Contract.pdf under filters, excluded accounts,
 * output formats and watermark types. The last copies taxonomy values by web URL, list id and item
 * id between lists whose fields differ in single and multiple values.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Tordatia.SharePoint.Configuration;
using Tordatia.SharePoint.DocumentConverter.PDF.Events;
using Tordatia.SharePoint.DocumentConverter.SP2010;
using Xunit;
using static Tordatia.Tests.Settings.SettingsFarm;
using FilterSettings = Tordatia.SharePoint.DocumentConverter.PDF.Filter.Settings;

namespace Tordatia.Tests.Settings
{
    /// <summary>
    /// The rules the settings jobs rest on: lookup order, conversions, filters, excluded accounts, formats, watermark types, taxonomy.
    /// </summary>
    public class SettingsRuleTests
    {
        /// <summary>
        /// Turns the list's open watermark on, and every use in this class pairs it with a
        /// watermark SETTINGS property.
        /// </summary>
        private const string Enabled = "list|PDFCONVERTER_WATERMARK_OPEN_ENABLED|True";

        [Fact]
        public void HierarchyFindsAKeyFromTheFarmTowardsTheList()
        {
            // Keys are spread so each probe hits one case: K1 at farm and list, K2 at site and
            // web, K3 at web and list, and K4 at list alone. The asserts show the most general
            // level wins: K1 gives farm, K2 site and K3 web, and only K4 falls through to the
            // list.
            Load("farm|K1|farm", "list|K1|list", "site|K2|site", "web|K2|web", "web|K3|web", "list|K3|list", "list|K4|list");
            // The config is created inside As, used after As returns, and disposed by the using
            // block.
            using (IHierarchicalConfig config = As(Alice, web => new HierarchicalConfig(web.Lists[ListId])))
            {
                Assert.Equal("farm", config.GetByKey<string>("K1"));
                Assert.Equal("site", config.GetByKey<string>("K2"));
                Assert.Equal("web", config.GetByKey<string>("K3"));
                Assert.Equal("list", config.GetByKey<string>("K4"));
                // Passing a level reads that level alone: K1 there is "list", and K4 is absent at
                // the web.
                Assert.Equal("list", config.GetByKey<string>("K1", ConfigLevel.CurrentSPList));
                Assert.False(config.ContainsKey("K4", ConfigLevel.CurrentSPWeb));
                // A missing key gives the type's default, 0 for int, instead of throwing.
                Assert.Equal(0, config.GetByKey<int>("none"));
            }
            // outside a request only the farm is read
            Assert.Equal("farm", STSAdmProperty.GetProperty("K1"));
            // K2 exists only at site and web, so the farm-only read returns null.
            Assert.Null(STSAdmProperty.GetProperty("K2"));
        }

        [Fact]
        public void SerializerConvertsPrimitivesEnumsAndXml()
        {
            IConfigSettingSerializer serializer = new ConfigSettingSerializer();
            // A boolean serializes as "True" but still parses from lowercase "true"; an enum
            // parses from "update" to Update regardless of case.
            Assert.Equal("True", serializer.Serialize(typeof(bool), true));
            Assert.Equal(true, serializer.Deserialize(typeof(bool), "true"));
            Assert.Equal(EventType.Update, serializer.Deserialize(typeof(EventType), "update"));
            // An empty string deserializes to null even for a value type.
            Assert.Null(serializer.Deserialize(typeof(int), string.Empty));

            // An array goes through XML, with each FilterSettings becoming a Filter element with
            // FieldName and Value attributes, the same shape Filter below builds.
            string xml = serializer.Serialize(typeof(FilterSettings[]), new FilterSettings[] { new FilterSettings { FieldName = "Title", Value = "A" } });
            Assert.Contains("<Filter FieldName=\"Title\" Value=\"A\" />", xml);
            Assert.Equal("A", ((FilterSettings[])serializer.Deserialize(typeof(FilterSettings[]), xml))[0].Value);
        }

        [Theory]
        [InlineData("Title", "CONTRACT", true)]
        [InlineData("Topic", "Finance", true)]
        [InlineData("Category", "HR", true)]
        [InlineData("Missing", "x", false)]
        public void FilterMatchesTheItemsFieldValue(string field, string value, bool matches)
        {
            // Title matches regardless of case ("CONTRACT" against "Contract"), and a taxonomy
            // field matches on any one of its labels (Finance is Topic's second term). A filter on
            // a field the list lacks stops the policy from applying.
            Load(Enabled, "list|PDFCONVERTER_WATERMARK_OPEN_SETTINGS|" + Watermark("Text", "DRAFT"), "list|PDFCONVERTER_WATERMARK_OPEN_FILTER|" + Filter(field, value));
            Assert.Equal(matches, PolicyApplies(Alice));
        }

        [Fact]
        public void SecurityFilterMeMatchesTheCurrentUser()
        {
            // The security settings are an empty Security element, so only the filter decides.
            Load("list|PDFCONVERTER_SECURITY_OPEN_ENABLED|True", "list|PDFCONVERTER_SECURITY_OPEN_SETTINGS|<Security />",
                "list|PDFCONVERTER_SECURITY_OPEN_FILTER|" + Filter("Owner", "[Me]"));
            // [Me] matches the Owner value "1;#Alice" for Alice, user id 1, and not for Bob.
            Assert.True(PolicyApplies(Alice));
            Assert.False(PolicyApplies(Bob));
        }

        [Fact]
        public void SystemAccountOrTheSitesAccountsAreExcluded()
        {
            string[] watermark = { Enabled, "list|PDFCONVERTER_WATERMARK_OPEN_SETTINGS|" + Watermark("Text", "DRAFT") };
            // The array is passed straight through as the params argument.
            Load(watermark);
            // Without realtime settings, the system account (null login) is excluded and a named
            // user is not.
            Assert.False(PolicyApplies(null));
            Assert.True(PolicyApplies(Bob));

            // Once site-level realtime settings list accounts, the excluded set changes. bob is
            // excluded by account name although the listed domain differs from his login's, and
            // the system account now gets the policy.
            Load(watermark[0], watermark[1], "site|PDFCONVERTER_REALTIME_SETTINGS|<ArrayOfRealtime><Realtime UserAccounts=\"OTHER\\bob,carol\" /></ArrayOfRealtime>");
            Assert.False(PolicyApplies(Bob));
            Assert.True(PolicyApplies(null));
        }

        [Fact]
        public void PolicyAppliesToItsOutputFormatsOnly()
        {
            // The formats value is a comma list with spaces and mixed case. The asserts show
            // Contract.pdf is no longer covered, Contract.docx is, and Notes.txt is not, even
            // though TXT is listed.
            Load(Enabled, "list|PDFCONVERTER_WATERMARK_OPEN_SETTINGS|" + Watermark("Text", "DRAFT"), "list|PDFCONVERTER_WATERMARK_OPEN_FORMATS|docx, TXT");
            Assert.False(PolicyApplies(Alice));
            Assert.True(PolicyApplies(Alice, "Contract.docx"));
            Assert.False(PolicyApplies(Alice, "Notes.txt"));
        }

        [Theory]
        [InlineData("Text", "DRAFT", true)]
        [InlineData("Image", "logo.png", true)]
        [InlineData("File", "cover.pdf", true)]
        [InlineData("File", "cover.png", true)]
        [InlineData("Rtf", "note.rtf", true)]
        [InlineData("Stamp", "x", false)]
        public void EachWatermarkTypeApplies(string type, string content, bool applies)
        {
            // Text, Image, File with either extension and Rtf apply, while an unknown type such as
            // Stamp does not.
            Load(Enabled, "list|PDFCONVERTER_WATERMARK_OPEN_SETTINGS|" + Watermark(type, content));
            Assert.Equal(applies, PolicyApplies(Alice));
        }

        [Fact]
        public void TaxonomyCopyByIdsFitsSingleAndMultipleFields()
        {
            Load();
            // This overload is addressed by web URL, list id and item id instead of by file URLs.
            TaxonomyFieldHelper.CopyTaxonomyFields(WebUrl, ListId, 1, OtherUrl, OtherListId, 1);
            SPListItem copy = As(Alice, web => web.Lists[OtherListId].GetItemById(1), OtherUrl);

            // The single-value Topic holds one TaxonomyFieldValue, while the multi-value Category
            // holds HR as a one-element collection.
            Assert.IsType<TaxonomyFieldValue>(copy["Topic"]);
            Assert.Equal("HR", Assert.Single((TaxonomyFieldValueCollection)copy["Category"]).Label);
            // GetTaxonomyValues of null gives an empty string, not null.
            Assert.Equal(string.Empty, TaxonomyFieldHelper.GetTaxonomyValues(null));
            // Region is a text field in the target, so nothing is copied into it.
            Assert.Null(copy["Region"]);

            // no terms left in the source's multi-value field: the single-value copy keeps its term
            As(Alice, web => { SPListItem source = web.Lists[ListId].GetItemById(1); source["Topic"] = ";"; source.Update(); return source; });
            TaxonomyFieldHelper.CopyTaxonomyFields(WebUrl, ListId, 1, OtherUrl, OtherListId, 1);
            Assert.Equal("Legal", As(Alice, web => TaxonomyFieldHelper.GetTaxonomyValues(web.Lists[OtherListId].GetItemById(1)["Topic"]), OtherUrl));
        }

        /// <summary>
        /// Builds a FILTER property value with one Filter element, inserting field and value
        /// without escaping.
        /// </summary>
        private static string Filter(string field, string value)
        {
            return string.Format("<ArrayOfFilter><Filter FieldName=\"{0}\" Value=\"{1}\" /></ArrayOfFilter>", field, value);
        }
    }
}
