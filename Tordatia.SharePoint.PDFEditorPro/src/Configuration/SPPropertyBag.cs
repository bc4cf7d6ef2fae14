using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Tordatia.SharePoint.Configuration
{
	/// <summary>
	/// PropertyBag over a SharePoint property bag (SPFarm.Properties, SPWebApplication.Properties,
	/// SPWeb.AllProperties, SPFolder.Properties).
	/// </summary>
	public class SPPropertyBag : IPropertyBag
	{
		/// <summary>
		/// The SharePoint bag itself, not a copy: the indexer setter and Remove act on it directly.
		/// </summary>
		private readonly Hashtable properties;
		private readonly ConfigLevel level;
		private readonly List<IPropertyBag> children = new List<IPropertyBag>();

		/// <summary>
		/// Wraps the property bag of one level.
		/// </summary>
		/// <param name="properties">SharePoint property bag</param>
		/// <param name="level">Level of the bag</param>
		public SPPropertyBag(Hashtable properties, ConfigLevel level)
		{
			this.properties = properties;
			this.level = level;
		}

		/// <summary>
		/// Function to determine if a key is mapped inside this PropertyBag
		/// </summary>
		public bool Contains(string key)
		{
			// A null key throws ArgumentNullException from the Hashtable.
			return properties.ContainsKey(key);
		}

		/// <summary>
		/// Value of a key as text (null when the key is not there); setting it changes the SharePoint bag.
		/// </summary>
		public string this[string key]
		{
			get
			{
				object value = properties[key];
				// Values that are not strings come back as invariant-culture text, so a number
				// reads the same on every server locale.
				return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
			}
			// Assigning null keeps the key with a null value, so Contains still returns true;
			// Remove deletes the key.
			set { properties[key] = value; }
		}

		/// <summary>
		/// Level of the bag
		/// </summary>
		public ConfigLevel Level
		{
			get { return level; }
		}

		/// <summary>
		/// The next nearer level
		/// </summary>
		public List<IPropertyBag> Children
		{
			get { return children; }
		}

		/// <summary>
		/// Function to remove a specific value from the PropertyBag
		/// </summary>
		public void Remove(string key)
		{
			properties.Remove(key);
		}
	}
}
