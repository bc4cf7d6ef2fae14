using System.Xml.Serialization;

namespace Tordatia.SharePoint.DocumentConverter.PDF.Security
{
	/// <summary>
	/// The security policy (restrictions) that the converter applies to the documents of a list; the editor
	/// only needs to know that a list has one.
	/// </summary>
	[XmlType("Security")]
	public class Settings
	{
	}
}
