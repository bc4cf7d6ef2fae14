using System.Xml.Serialization;

namespace Tordatia.SharePoint.DocumentConverter.PDF.Watermarker
{
	/// <summary>
	/// Realtime conversion settings of a site: the accounts to which no watermark or security policy applies.
	/// </summary>
	[XmlType("Realtime")]
	public class RealtimeSettings
	{
		/// <summary>
		/// The account excluded when a site names no accounts.
		/// </summary>
		public const string SystemAccount = @"SHAREPOINT\system";

		/// <summary>
		/// Excluded accounts, separated by ','
		/// </summary>
		[XmlAttribute]
		public string UserAccounts { get; set; }
	}
}
