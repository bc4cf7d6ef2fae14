namespace Tordatia.SharePoint.Configuration
{
	/// <summary>
	/// Specifies the level of a specific configuration setting in a web applications hierarchy
	/// PropertyBag hierarchy setup (whitout setting the absolute property).
	/// 
	/// See <see cref="Tordatia.SharePoint.Configuration.ConfigManager"/>
	/// </summary>
	public enum ConfigLevel
	{
		/// <summary>
		/// Numbers grow with scope, from a single list item at 0 up to the farm at 5.
		/// </summary>
		CurrentSPFarm = 5,
		CurrentSPWebApplication = 4,
		CurrentSPSite = 3,
		CurrentSPWeb = 2,
		CurrentSPList = 1, 
		CurrentSPListItem = 0

	};
}
