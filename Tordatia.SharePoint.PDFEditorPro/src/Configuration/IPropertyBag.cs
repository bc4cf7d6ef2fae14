using System.Collections.Generic;

namespace Tordatia.SharePoint.Configuration
{
	/// <summary>
	/// Interface representing the basic PropertyBag stuff
	/// that the downstream clients can make use of.
	/// </summary>
	public interface IPropertyBag
	{
		/// <summary>
		/// Function to determine if a key is mapped inside this PropertyBag
		/// </summary>
		/// <param name="key"> Key value to be checked for </param>
		/// <returns> Boolean flag indicating true/false </returns>
		bool Contains(string key);

		/// <summary>
		/// Property exposing PropertyBag elements as key-value pairs, for both
		/// setting and getting purposes
		/// </summary>
		string this[string key] { get; set; }

		/// <summary>
		/// Property exposing the PropertyBag level for an instance
		/// </summary>
		ConfigLevel Level { get; }

		/// <summary>
		/// Property storing associated ChildPropertyBags for preserving
		/// ConfigurationLevel hierarchy
		/// </summary>
		List<IPropertyBag> Children { get; }

		/// <summary>
		/// Function to remove a specific value from the PropertyBag
		/// </summary>
		/// <param name="key">Key to be removed</param>
		void Remove(string key);
	}
}
