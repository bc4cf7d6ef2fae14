using System;
using Microsoft.SharePoint;

namespace Tordatia.SharePoint.Configuration
{
	/// <summary>
	/// Interface that represents the configuration manager structure to be used by the
	/// downstream plug-ins to manage configuration at the different levels. Needs to be
	/// specialized by the client api at the CurrentSPFarm Level at a minimum
	/// </summary>
	public interface IConfigManager : IDisposable
	{
		/// <summary>
		/// Function that allows removing a specific key within a PropertyBag (never carried
		/// out at this level but is reserved for sub-classed implementations)
		/// </summary>
		/// <param name="key">Key to be removed</param>
		/// <param name="propertyBag">PropertyBag to be used while removing</param>
		void RemoveKeyFromPropertyBag(string key, IPropertyBag propertyBag);

		/// <summary>
		/// Function to check if a Key resides inside a specific PropertyBag level
		/// </summary>
		/// <param name="key">Key to be checked for</param>
		/// <param name="propertyBag">PropertyBag to be used while checking</param>
		/// <returns>Boolean flag identifying if the key resides inside the property bag</returns>
		bool ContainsKeyInPropertyBag(string key, IPropertyBag propertyBag);
		
		/// <summary>
		/// Function to return the value of a specified key within a specified PrpertyLevel
		/// </summary>
		/// <typeparam name="TValue">Type of the return value</typeparam>
		/// <param name="key">Key to be returned for</param>
		/// <param name="propertyBag">PropertyBag to be used as source for fetching the key value</param>
		/// <returns>Return value of type TValue for the specifed key</returns>
		TValue GetFromPropertyBag<TValue>(string key, IPropertyBag propertyBag);

		/// <summary>
		/// Function to return a specific PropertyBag level
		/// </summary>
		/// <param name="level">Level to which the PropertyBag instance needs to be returned</param>
		/// <returns>PropertyBag returned</returns>
		IPropertyBag GetPropertyBag(ConfigLevel level);

		/// <summary>
		/// Function that sets the Current SPWeb object in the underlying represnetation
		/// PropertyBag hierarchy
		/// </summary>
		/// <param name="web">Website instance to be set</param>
		void SetWeb(SPWeb web);

	}
}
