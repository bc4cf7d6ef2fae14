using System;
using System.Collections.Generic;

namespace Tordatia.SharePoint.Configuration
{
	/// <summary>
	/// Interface representing the PropertyBag hierarchy to be consumed by the downstream clients
	/// </summary>
	public interface IPropertyBagHierarchy : IDisposable
	{
		/// <summary>
		/// Function to get a specific PropertyBag level from the hierarchy
		/// </summary>
		/// <param name="level">Level to be returned</param>
		/// <returns>PropertyBag associated with the level</returns>
		IPropertyBag GetPropertyBagForLevel(ConfigLevel level);

		/// <summary>
		/// Iterator to return one PropertyBag level at a time
		/// </summary>
		IEnumerable<IPropertyBag> PropertyBags { get; }

		/// <summary>
		/// Property exposing the application name (copied over from PropertyBag hierarchies)
		/// </summary>
		String ApplicationName { get; }

	}
}
