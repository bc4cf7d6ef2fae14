using Microsoft.SharePoint;

namespace Tordatia.SharePoint.DocumentConverter.PDF.Events.Configuration
{
	/// <summary>
	/// The watermark settings of a list (keys PDFCONVERTER_WATERMARK_{EVENT}_*).
	/// </summary>
	public class WatermarkerListSettingsHelper : ListSettingsHelper<Watermarker.Settings[]>
	{
		/// <summary>
		/// Opens the watermark settings of a list.
		/// </summary>
		public WatermarkerListSettingsHelper(SPList list) : base(list, "WATERMARK")
		{
		}
	}
}
