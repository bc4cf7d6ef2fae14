using System.Xml.Serialization;

namespace Tordatia.SharePoint.DocumentConverter.PDF.Watermarker
{
	/// <summary>
	/// A watermark that the converter stamps on the documents of a list: its type (one of the watermark type
	/// names Text, Image, File (content may be a .pdf) or Rtf; any other name turns the watermark off) and its content.
	/// </summary>
	[XmlType("Watermark")]
	public class Settings
	{
		/// <summary>
		/// Name of the watermark type
		/// </summary>
		[XmlAttribute]
		public string WatermarkType { get; set; }

		/// <summary>
		/// The text, or the path of the image or file, of the watermark
		/// </summary>
		[XmlAttribute]
		public string Content { get; set; }
	}
}
