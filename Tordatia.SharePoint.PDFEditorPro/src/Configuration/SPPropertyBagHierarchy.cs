using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Tordatia.SharePoint.Configuration
{
	/// <summary>
	/// PropertyBag hierarchy over the SharePoint property bags of the levels a context has: the farm, and
	/// for a web its web application, site (the root web's bag) and the web itself, and for a list its root folder.
	/// </summary>
	public class SPPropertyBagHierarchy : PropertyBagHierarchy
	{
		/// <summary>
		/// Builds the hierarchy of a context.
		/// </summary>
		/// <param name="web">Web of the context, or null for the farm alone</param>
		/// <param name="list">List of the context (of that web), or null</param>
		public SPPropertyBagHierarchy(SPWeb web, SPList list) : base(web == null ? SPFarm.Local.Name : web.Site.WebApplication.Name)
		{
			// Bags are added from the furthest level to the nearest. The farm bag is always added,
			// so a context with no web still resolves farm settings.
			AddBag(new SPPropertyBag(SPFarm.Local.Properties, ConfigLevel.CurrentSPFarm));
			if (web != null)
			{
				AddBag(new SPPropertyBag(web.Site.WebApplication.Properties, ConfigLevel.CurrentSPWebApplication));
				AddBag(new SPPropertyBag(web.Site.RootWeb.AllProperties, ConfigLevel.CurrentSPSite));
				AddBag(new SPPropertyBag(web.AllProperties, ConfigLevel.CurrentSPWeb));
			}
			if (list != null)
			{
				// A list is added even when web is null; its bag then follows the farm bag
				// directly.
				AddBag(new SPPropertyBag(list.RootFolder.Properties, ConfigLevel.CurrentSPList));
			}
		}
	}
}
