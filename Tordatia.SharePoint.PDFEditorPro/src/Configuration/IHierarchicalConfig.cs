using System;
using Microsoft.SharePoint;

namespace Tordatia.SharePoint.Configuration
{
	/// <summary>
	/// Interface that clients to the framework use to get generalized access
	/// to the underlying configuration data.
	/// </summary>
	public interface IHierarchicalConfig : IDisposable
	{

		/// Reload property bags
		void Reload();

		/// <summary>
		/// Function to get a TValue instance configuration value based on querying
		/// the underlying PropertyBagHierarchy istance, from furthest to nearest
		/// levels, till a property is found.
		/// </summary>
		/// <param name="key">Key for which the value needs to be retrieved.</param>
		/// <returns>Value type instance after getting the property</returns>
		TValue GetByKey<TValue>(string key);

		/// <summary>
		/// Function to get a TValue instance configuration value based on querying
		/// the underlying PropertyBagHierarchy istance, at a targeted ConfigLevel
		/// </summary>
		/// <param name="key">Key for which the value needs to be retrieved.</param>
		/// <param name="level">PropertyBag level from which the value is to be retrieved</param>
		/// <returns>Value type instance after getting the property</returns>
		TValue GetByKey<TValue>(string key, ConfigLevel level);

		/// <summary>
		/// Function to determine if a specifed key exists anywhere inside a
		/// configuration hierarchy.
		/// </summary>
		/// <param name="key">Key to be checked for</param>
		/// <returns>Boolean flag identifying if the key exists</returns>
		bool ContainsKey(string key);

		/// <summary>
		/// Function to determine if a specifed key exists at the targeted configuration
		/// level inside the configuration hierarchy
		/// </summary>
		/// <param name="key">Key to be checked for</param>
		/// <param name="level">Configuration hierarchy to be checked for</param>
		/// <returns></returns>
		bool ContainsKey(string key, ConfigLevel level);

		/// <summary>
		/// Sets the context SPWeb object for specializzed ConfigManagers
		/// to get the underlying PropertyBag hierarchy setup
		/// </summary>
		/// <param name="web"> Context SPWeb object </param>
		void SetWeb(SPWeb web);
	}
}
