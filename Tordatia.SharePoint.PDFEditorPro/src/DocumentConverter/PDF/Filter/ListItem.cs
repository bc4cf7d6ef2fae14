using System;
using System.Globalization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

namespace Tordatia.SharePoint.DocumentConverter.PDF.Filter
{
	/// <summary>
	/// A list item checked against a policy's filter.
	/// </summary>
	public class ListItem
	{
		private readonly SPListItem item;
		private readonly Settings[] settings;
		private readonly CustomField[] customFields;

		/// <summary>
		/// Creates the check of an item.
		/// </summary>
		/// <param name="item">Item to check</param>
		/// <param name="settings">Conditions of the filter</param>
		/// <param name="customFields">Custom fields the filter values may name</param>
		public ListItem(SPListItem item, Settings[] settings, CustomField[] customFields)
		{
			this.item = item;
			this.settings = settings;
			this.customFields = customFields;
		}

		/// <summary>
		/// True when the item meets every condition of the filter.
		/// </summary>
		public bool SatisfiesFilter
		{
			get
			{
				// Every condition must hold. An empty array is met by every item, and a null array
				// throws.
				foreach (Settings setting in settings)
				{
					if (!Satisfies(setting))
					{
						return false;
					}
				}
				return true;
			}
		}

		private bool Satisfies(Settings setting)
		{
			// A field the item lacks fails the condition instead of throwing.
			if (!item.Fields.ContainsField(setting.FieldName))
			{
				return false;
			}
			object value = item[setting.FieldName];
			// A value that names a custom field is checked against what it stands for, not
			// compared as text.
			if (GetCustomFieldType(setting.Value) == CustomFieldType.CurrentUser)
			{
				// a user field (one or several users) that holds the current user
				foreach (SPFieldUserValue user in new SPFieldUserValueCollection(item.Web, Convert.ToString(value, CultureInfo.InvariantCulture)))
				{
					// Users are compared by ID. A group listed in the field does not match its
					// members.
					if (user.LookupId == item.Web.CurrentUser.ID)
					{
						return true;
					}
				}
				return false;
			}
			// A multi-value term field matches when any term's label equals the value, ignoring
			// case.
			TaxonomyFieldValueCollection terms = value as TaxonomyFieldValueCollection;
			if (terms != null)
			{
				// one of the terms' labels
				foreach (TaxonomyFieldValue term in terms)
				{
					if (string.Equals(term.Label, setting.Value, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
				return false;
			}
			// A single term compares by its label and other values by invariant text. A null field
			// value becomes "" and a null Value is treated as "", so an empty field matches an
			// empty or missing Value.
			string text = value is TaxonomyFieldValue ? ((TaxonomyFieldValue)value).Label : Convert.ToString(value, CultureInfo.InvariantCulture);
			return string.Equals(text, setting.Value ?? string.Empty, StringComparison.OrdinalIgnoreCase);
		}

		private CustomFieldType GetCustomFieldType(string value)
		{
			foreach (CustomField customField in customFields)
			{
				if (string.Equals(customField.Name, value, StringComparison.OrdinalIgnoreCase))
				{
					return customField.Type;
				}
			}
			// A value that names no custom field is compared as literal text.
			return CustomFieldType.Text;
		}
	}
}
