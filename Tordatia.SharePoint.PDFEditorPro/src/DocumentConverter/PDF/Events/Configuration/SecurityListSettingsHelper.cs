using Microsoft.SharePoint;

namespace Tordatia.SharePoint.DocumentConverter.PDF.Events.Configuration
{
	/// <summary>
	/// The security settings of a list (keys PDFCONVERTER_SECURITY_{EVENT}_*).
	/// </summary>
	public class SecurityListSettingsHelper : ListSettingsHelper<Security.Settings>
	{
		/// <summary>
		/// Opens the security settings of a list.
		/// </summary>
		public SecurityListSettingsHelper(SPList list) : base(list, "SECURITY")
		{
		}
	}
}
