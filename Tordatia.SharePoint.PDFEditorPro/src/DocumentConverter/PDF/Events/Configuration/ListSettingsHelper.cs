using System;
using Microsoft.SharePoint;
using Tordatia.SharePoint.Configuration;

namespace Tordatia.SharePoint.DocumentConverter.PDF.Events.Configuration
{
	/// <summary>
	/// Reads the settings of one policy of a list, per event type, from the list's root folder property bag:
	/// PDFCONVERTER_{policy}_{EVENT}_ENABLED, _SETTINGS (XML), _FORMATS (output formats separated by ','),
	/// _APPLYWHENEDITING and _FILTER (XML), e.g. PDFCONVERTER_WATERMARK_OPEN_ENABLED.
	/// </summary>
	/// <typeparam name="TSettings">Type of the policy's settings</typeparam>
	public abstract class ListSettingsHelper<TSettings> : IDisposable
	{
		private readonly IHierarchicalConfig config;
		private readonly string policy;

		/// <summary>
		/// Opens the settings of a list.
		/// </summary>
		/// <param name="list">The list</param>
		/// <param name="policy">Name of the policy in the keys</param>
		protected ListSettingsHelper(SPList list, string policy)
		{
			// Bound to the list for the helper's lifetime; callers dispose the helper to release
			// it.
			config = new HierarchicalConfig(list);
			this.policy = policy;
		}

		/// <summary>
		/// Whether the policy is enabled for the event.
		/// </summary>
		public bool GetEnabled(EventType eventType)
		{
			return GetValue<bool>(eventType, "ENABLED");
		}

		/// <summary>
		/// The policy's settings for the event, or null.
		/// </summary>
		public TSettings GetSettings(EventType eventType)
		{
			return GetValue<TSettings>(eventType, "SETTINGS");
		}

		/// <summary>
		/// The output formats the policy applies to, separated by ',' (null: PDF).
		/// </summary>
		public string GetSettingsFormats(EventType eventType)
		{
			return GetValue<string>(eventType, "FORMATS");
		}

		/// <summary>
		/// Whether the policy applies when a document is edited.
		/// </summary>
		public bool GetApplyWhenEditing(EventType eventType)
		{
			return GetValue<bool>(eventType, "APPLYWHENEDITING");
		}

		/// <summary>
		/// The filter that decides which items the policy applies to, or null for all.
		/// </summary>
		public Filter.Settings[] GetFilterSettings(EventType eventType)
		{
			return GetValue<Filter.Settings[]>(eventType, "FILTER");
		}

		/// <summary>
		/// Releases the configuration.
		/// </summary>
		public void Dispose()
		{
			config.Dispose();
		}

		private TValue GetValue<TValue>(EventType eventType, string name)
		{
			// Example: policy "WATERMARK", EventType.Open and name "ENABLED" give
			// PDFCONVERTER_WATERMARK_OPEN_ENABLED. ToUpperInvariant keeps the key the same on
			// every server culture.
			string key = string.Format("PDFCONVERTER_{0}_{1}_{2}", policy, eventType.ToString().ToUpperInvariant(), name);
			// Keys are looked up at ConfigLevel.CurrentSPList, the list's root folder bag.
			return config.GetByKey<TValue>(key, ConfigLevel.CurrentSPList);
		}
	}
}
