using Microsoft.SharePoint;

namespace Tordatia.SharePoint.Configuration
{
	/// <summary>
	/// Hierarchical configuration over the SharePoint property bags of a context (see <see cref="SPPropertyBagHierarchy"/>).
	/// A key set at a further level (the farm) wins over the same key at a nearer one (list or web).
	/// </summary>
	public class HierarchicalConfig : IHierarchicalConfig
	{
		private SPWeb web;
		private SPList list;
		private IPropertyBagHierarchy hierarchy;
		/// <summary>
		/// Every value is stored as text, so each read goes through this serializer.
		/// </summary>
		private readonly IConfigSettingSerializer serializer = new ConfigSettingSerializer();

		/// <summary>
		/// Configuration of the farm alone (until <see cref="SetWeb"/> names a web).
		/// </summary>
		public HierarchicalConfig() : this(null, null)
		{
		}

		/// <summary>
		/// Configuration of a list: its root folder, web, site, web application and the farm.
		/// </summary>
		/// <param name="list">Context list</param>
		public HierarchicalConfig(SPList list) : this(list.ParentWeb, list)
		{
		}

		private HierarchicalConfig(SPWeb web, SPList list)
		{
			this.web = web;
			this.list = list;
			Reload();
		}

		/// <summary>
		/// Reload property bags
		/// </summary>
		public void Reload()
		{
			if (hierarchy != null)
			{
				hierarchy.Dispose();
			}
			// The previous hierarchy is released before the new one replaces it.
			hierarchy = new SPPropertyBagHierarchy(web, list);
		}

		/// <summary>
		/// Value of the key at the furthest level that has it, or the type's default when none has.
		/// </summary>
		public TValue GetByKey<TValue>(string key)
		{
			// Bags run from the furthest level to the nearest, so the first match is the furthest
			// level that holds the key.
			foreach (IPropertyBag bag in hierarchy.PropertyBags)
			{
				if (bag.Contains(key))
				{
					// A key that is present but holds empty text returns the default. Nearer
					// levels are not consulted.
					return Convert<TValue>(bag[key]);
				}
			}
			return default(TValue);
		}

		/// <summary>
		/// Value of the key at the given level, or the type's default when that level does not have it.
		/// </summary>
		public TValue GetByKey<TValue>(string key, ConfigLevel level)
		{
			IPropertyBag bag = hierarchy.GetPropertyBagForLevel(level);
			if (bag != null && bag.Contains(key))
			{
				return Convert<TValue>(bag[key]);
			}
			return default(TValue);
		}

		/// <summary>
		/// Whether any level of the hierarchy has the key.
		/// </summary>
		public bool ContainsKey(string key)
		{
			foreach (IPropertyBag bag in hierarchy.PropertyBags)
			{
				if (bag.Contains(key))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Whether the given level has the key.
		/// </summary>
		public bool ContainsKey(string key, ConfigLevel level)
		{
			IPropertyBag bag = hierarchy.GetPropertyBagForLevel(level);
			return bag != null && bag.Contains(key);
		}

		/// <summary>
		/// Makes the web (its web application, site and itself, below the farm) the context.
		/// </summary>
		public void SetWeb(SPWeb web)
		{
			this.web = web;
			// Dropping the list removes the list level from the rebuilt hierarchy.
			this.list = null;
			Reload();
		}

		/// <summary>
		/// Releases the hierarchy.
		/// </summary>
		public void Dispose()
		{
			hierarchy.Dispose();
		}

		private TValue Convert<TValue>(string value)
		{
			object result = serializer.Deserialize(typeof(TValue), value);
			// A null result gives the default, so an int key with empty text reads as 0.
			return result == null ? default(TValue) : (TValue)result;
		}
	}
}
