/*
 * Copies managed-metadata (taxonomy) field values from one SharePoint list item onto another and
 * formats taxonomy values as label text. Both public copy methods first locate the two items, one
 * by full file URL and the other by web URL, list id and item id, while keeping source and
 * destination sites and webs open. They then call CopyFieldValues, which copies every non-null
 * taxonomy field that the destination also has as a taxonomy field. The destination is saved once
 * with SystemUpdate, and only if at least one field matched. GetTaxonomyValues works on its own
 * and turns a single value or a collection into label text.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;

namespace Tordatia.SharePoint.DocumentConverter.SP2010
{
	/// <summary>
	/// Copies managed metadata (taxonomy) field values between list items.
	/// </summary>
	public class TaxonomyFieldHelper
	{
		/// <summary>
		/// The source SPSite and SPWeb stay open while the destination is opened, because
		/// sourceItem is still read inside CopyFieldValues. Each URL must be a full file URL, since
		/// the same string both opens the site and is passed to GetFile.
		/// </summary>
		public static void CopyTaxonomyFields(string sourceFileUrl, string destinationFileUrl)
		{
			using (SPSite sourceSite = new SPSite(sourceFileUrl))
			{
				using (SPWeb sourceWeb = sourceSite.OpenWeb())
				{
					SPListItem sourceItem = sourceWeb.GetFile(sourceFileUrl).Item;

					using (SPSite destinationSite = new SPSite(destinationFileUrl))
					{
						using (SPWeb destinationWeb = destinationSite.OpenWeb())
						{
							SPListItem destinationItem = destinationWeb.GetFile(destinationFileUrl).Item;
							CopyFieldValues(sourceItem, destinationItem);
						}
					}
				}
			}
		}

		/// <summary>
		/// Locates each item by web URL, list Guid and item id. An unknown list id or item id makes
		/// the indexer or GetItemById throw before anything is copied.
		/// </summary>
		public static void CopyTaxonomyFields(string sourceItemWebUrl, Guid sourceItemListID, int sourceItemID, string destinationItemWebUrl, Guid destinationItemListID, int destinationItemID)
		{
			using (SPSite sourceSite = new SPSite(sourceItemWebUrl))
			{
				using (SPWeb sourceWeb = sourceSite.OpenWeb())
				{
					SPList sourceList = sourceWeb.Lists[sourceItemListID];
					SPListItem sourceItem = sourceList.Items.GetItemById(sourceItemID);

					using (SPSite destinationSite = new SPSite(destinationItemWebUrl))
					{
						using (SPWeb destinationWeb = destinationSite.OpenWeb())
						{
							SPList destinationList = destinationWeb.Lists[destinationItemListID];
							SPListItem destinationItem = destinationList.Items.GetItemById(destinationItemID);
							CopyFieldValues(sourceItem, destinationItem);
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns an empty string for null or for any type other than TaxonomyFieldValue or
		/// TaxonomyFieldValueCollection. A collection is folded label by label through a resolved
		/// format string, so each pass feeds the previous result back in.
		/// </summary>
		public static string GetTaxonomyValues(object currentValue)
		{
			string result = string.Empty;

			if (currentValue != null)
			{
				if (currentValue is TaxonomyFieldValue)
				{
					result = (currentValue as TaxonomyFieldValue).Label;
				}
				else if (currentValue is TaxonomyFieldValueCollection)
				{
					foreach (TaxonomyFieldValue value in (currentValue as TaxonomyFieldValueCollection))
					{
						result = string.Format(StringResolver.ResolveString(-1162470980), result, value.Label);
					}
				}
			}

			// Leading ';' characters are stripped from whatever the loop built. A single label
			// that does not start with ';' is returned unchanged.
			return result.TrimStart(new char[] { ';' });
		}

		/// <summary>
		/// A field is copied only when the source value is non-null and the destination has a field
		/// with the same internal name that is also a TaxonomyField.
		/// </summary>
		private static void CopyFieldValues(SPListItem sourceItem, SPListItem destinationItem)
		{
			bool isUpdated = false;

			foreach (SPField field in sourceItem.Fields)
			{
				if (field is TaxonomyField && sourceItem[field.InternalName] != null && destinationItem.Fields.ContainsField(field.InternalName) && destinationItem.Fields.GetField(field.InternalName) is TaxonomyField)
				{
					TaxonomyField destinationField = destinationItem.Fields.GetField(field.InternalName) as TaxonomyField;
					object sourceValue = sourceItem[field.InternalName];

					if (sourceValue is TaxonomyFieldValueCollection)
					{
						TaxonomyFieldValueCollection values = sourceValue as TaxonomyFieldValueCollection;

						// A multi-value destination gets the whole collection. A single-value
						// destination gets only the first term, and an empty collection leaves it
						// untouched.
						if (destinationField.AllowMultipleValues)
						{
							destinationField.SetFieldValue(destinationItem, values);
						}
						else if (values.Count > 0)
						{
							destinationField.SetFieldValue(destinationItem, values[0]);
						}
					}
					else if (sourceValue is TaxonomyFieldValue)
					{
						destinationField.SetFieldValue(destinationItem, sourceValue as TaxonomyFieldValue);
					}

					// The flag is set for any field that passed the check, even when no value was
					// actually written, for example when the collection was empty.
					isUpdated = true;
				}
			}

			if (isUpdated)
			{
				// The web's AllowUnsafeUpdates setting is saved, forced on for the SystemUpdate,
				// and then put back to its earlier value. SystemUpdate saves the item without
				// changing its Modified or Editor values.
				bool allowUnsafeUpdates = destinationItem.Web.AllowUnsafeUpdates;
				destinationItem.Web.AllowUnsafeUpdates = true;
				destinationItem.SystemUpdate();
				destinationItem.Web.AllowUnsafeUpdates = allowUnsafeUpdates;
			}
		}
	}
}
