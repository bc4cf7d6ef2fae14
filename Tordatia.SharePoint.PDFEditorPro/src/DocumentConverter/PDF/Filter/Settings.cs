using System.Xml.Serialization;

namespace Tordatia.SharePoint.DocumentConverter.PDF.Filter
{
	/// <summary>
	/// One condition of a policy's filter: the item's value of a field equals a value, or, when the value names
	/// a custom field (see <see cref="CustomField"/>), what that custom field stands for.
	/// </summary>
	[XmlType("Filter")]
	public class Settings
	{
		/// <summary>
		/// Internal name or title of the field
		/// </summary>
		[XmlAttribute]
		public string FieldName { get; set; }

		/// <summary>
		/// Value the field must have, or the name of a custom field
		/// </summary>
		[XmlAttribute]
		public string Value { get; set; }
	}
}
