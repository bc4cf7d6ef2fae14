// Stand-in for SharePoint 2013's managed metadata field (Microsoft.SharePoint.Taxonomy): a taxonomy field
// stores its value(s) in the item as "Label|TermGuid" (several joined by ';') and reads them back as
// TaxonomyFieldValue / TaxonomyFieldValueCollection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Taxonomy
{
	/// <summary>A managed metadata field (farm file type "TaxonomyFieldType").</summary>
	public class TaxonomyField : SPField
	{
		internal TaxonomyField(XElement element) : base(element)
		{
		}

		/// <summary>Whether the field holds several terms.</summary>
		public bool AllowMultipleValues
		{
			get { return AllowMultiple; }
		}

		/// <summary>Stores the term in the item (kept by the item's Update()).</summary>
		public void SetFieldValue(SPListItem item, TaxonomyFieldValue taxValue)
		{
			item[InternalName] = taxValue;
		}

		/// <summary>Stores the terms in the item (kept by the item's Update()).</summary>
		public void SetFieldValue(SPListItem item, TaxonomyFieldValueCollection taxValueCollection)
		{
			item[InternalName] = taxValueCollection;
		}

		internal override object GetFieldValue(string text, SPWeb web)
		{
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}
			return AllowMultipleValues ? (object)new TaxonomyFieldValueCollection(text) : new TaxonomyFieldValue(text);
		}
	}

	/// <summary>A term of a taxonomy field: "Label|TermGuid".</summary>
	public class TaxonomyFieldValue
	{
		/// <summary>Parses "Label|TermGuid".</summary>
		public TaxonomyFieldValue(string fieldValue)
		{
			int separator = fieldValue.LastIndexOf('|');
			Label = separator < 0 ? fieldValue : fieldValue.Substring(0, separator);
			TermGuid = separator < 0 ? string.Empty : fieldValue.Substring(separator + 1);
		}

		public string Label { get; set; }

		public string TermGuid { get; set; }

		public override string ToString()
		{
			return Label + "|" + TermGuid;
		}
	}

	/// <summary>Terms of a multi-value taxonomy field: "Label|TermGuid;Label|TermGuid".</summary>
	public class TaxonomyFieldValueCollection : List<TaxonomyFieldValue>
	{
		public TaxonomyFieldValueCollection(string fieldValue)
		{
			AddRange(fieldValue.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(v => new TaxonomyFieldValue(v)));
		}

		public override string ToString()
		{
			return string.Join(";", this.Select(v => v.ToString()));
		}
	}
}
