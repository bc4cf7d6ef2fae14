using System.Collections.Generic;

namespace Tordatia.SharePoint.Configuration
{
	public abstract partial class PropertyBagHierarchy
	{
		/// <summary>
		/// Order is the order of AddBag calls. The first bag is the furthest level.
		/// </summary>
		private readonly List<IPropertyBag> bags = new List<IPropertyBag>();
		private readonly string applicationName;

		/// <summary>
		/// Creates an empty hierarchy; the subclass adds its levels with <see cref="AddBag"/>.
		/// </summary>
		/// <param name="applicationName">Name of the application the hierarchy belongs to</param>
		protected PropertyBagHierarchy(string applicationName)
		{
			this.applicationName = applicationName;
		}

		/// <summary>
		/// The PropertyBags of the hierarchy, from the furthest level to the nearest.
		/// </summary>
		protected List<IPropertyBag> Bags
		{
			get { return bags; }
		}

		/// <summary>
		/// Property exposing the application name of the hierarchy
		/// </summary>
		public string ApplicationName
		{
			get { return applicationName; }
		}

		/// <summary>
		/// Function to get a specific PropertyBag level from the hierarchy
		/// </summary>
		/// <param name="level">Level to be returned</param>
		/// <returns>PropertyBag of the level, or null when the hierarchy has no such level</returns>
		public IPropertyBag GetPropertyBagForLevel(ConfigLevel level)
		{
			// When several bags share a level, the first one added is returned.
			foreach (IPropertyBag bag in Bags)
			{
				if (bag.Level == level)
				{
					return bag;
				}
			}
			return null;
		}

		/// <summary>
		/// Adds a level nearer than the ones before it.
		/// </summary>
		/// <param name="bag">PropertyBag of the level</param>
		protected void AddBag(IPropertyBag bag)
		{
			// Add levels from the furthest to the nearest. Lookups that walk the list take the
			// first match.
			bags.Add(bag);
		}

		/// <summary>
		/// Releases the levels of the hierarchy.
		/// </summary>
		public void Dispose()
		{
			// Only the references are dropped. Afterwards the hierarchy is empty, so level lookups
			// return null and iteration yields nothing.
			bags.Clear();
		}
	}
}
