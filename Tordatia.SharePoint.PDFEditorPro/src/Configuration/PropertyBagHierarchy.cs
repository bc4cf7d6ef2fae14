using System.Collections.Generic;

namespace Tordatia.SharePoint.Configuration
{
	/// <summary>
	/// Abstract base class on which PropertyBag hierarchies are to be maintained and
	/// this needs to be subclassed based on what versioning of SharePoint setup is to
	/// be supported.
	/// </summary>
	public abstract partial class PropertyBagHierarchy : IPropertyBagHierarchy
	{
		/// <summary>
		/// Iterator that iterates through the PropertyBag instances stored within this
		/// hierarchy, One level at a time.
		/// </summary>
		public IEnumerable<IPropertyBag> PropertyBags
		{
			get
			{

				// Read lazily on each enumeration, so bags added or cleared later are seen.
				// Changing the list while it is being enumerated throws InvalidOperationException.
				foreach ( IPropertyBag bag in Bags)
				{
					yield return bag;
				}
			}
		}

		
	}

}
