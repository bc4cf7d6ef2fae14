using System;
using Microsoft.SharePoint;
using Tordatia.SharePoint.Configuration;

namespace Tordatia.SharePoint.DocumentConverter.PDF.Events.Configuration
{
	/// <summary>
	/// The realtime conversion settings of a site: key PDFCONVERTER_REALTIME_SETTINGS (XML) in the site's
	/// (root web's) property bag.
	/// </summary>
	public class RealtimeSiteSettingsHelper : IDisposable
	{
		/// <summary>
		/// Created without a context; the constructor then binds it to the web.
		/// </summary>
		private readonly IHierarchicalConfig config = new HierarchicalConfig();

		/// <summary>
		/// Opens the settings of the web's site.
		/// </summary>
		public RealtimeSiteSettingsHelper(SPWeb web)
		{
			config.SetWeb(web);
		}

		/// <summary>
		/// The site's realtime settings, or null.
		/// </summary>
		public Watermarker.RealtimeSettings[] GetSettings()
		{
			// Read at the site level, the root web's bag, so every web of a site gets the same
			// value.
			return config.GetByKey<Watermarker.RealtimeSettings[]>("PDFCONVERTER_REALTIME_SETTINGS", ConfigLevel.CurrentSPSite);
		}

		/// <summary>
		/// Releases the configuration.
		/// </summary>
		public void Dispose()
		{
			config.Dispose();
		}
	}
}
