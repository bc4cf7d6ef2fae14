using Microsoft.SharePoint;

namespace Tordatia.SharePoint.Configuration
{
	/// <summary>
	/// Reads a setting as stsadm -o setproperty stores it: from the property bags of the farm and, inside a
	/// request, of the current web application, site and web.
	/// </summary>
	public static class STSAdmProperty
	{
		/// <summary>
		/// Returns the value of a setting, looked up from the furthest level (farm) to the nearest (web).
		/// </summary>
		/// <param name="key">Key of the setting</param>
		/// <returns>The value, or null when no level sets it</returns>
		public static string GetProperty(string key)
		{
			using (IHierarchicalConfig config = new HierarchicalConfig())
			{
				// Outside a request there is no SPContext, so no web is set and only the farm
				// level is read.
				if (SPContext.Current != null)
				{
					config.SetWeb(SPContext.Current.Web);
				}
				// The using block disposes the configuration even when the lookup throws.
				return config.GetByKey<string>(key);
			}
		}
	}
}
