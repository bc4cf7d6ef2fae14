namespace Tordatia.SharePoint.DocumentConverter.PDF.Filter
{
	/// <summary>
	/// A name that a filter value may use to stand for something other than its own text.
	/// </summary>
	public class CustomField
	{
		/// <summary>
		/// The custom fields every filter knows: [Me], the current user.
		/// </summary>
		public static readonly CustomField[] DefaultCustomFields = new CustomField[] { new CustomField("[Me]", CustomFieldType.CurrentUser) };

		/// <summary>
		/// Creates a custom field.
		/// </summary>
		/// <param name="name">Name used as a filter value</param>
		/// <param name="type">What the name stands for</param>
		public CustomField(string name, CustomFieldType type)
		{
			// ListItem matches Name against filter values ignoring case, so "[me]" also names the
			// current user.
			Name = name;
			Type = type;
		}

		/// <summary>
		/// Name used as a filter value
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// What the name stands for
		/// </summary>
		public CustomFieldType Type { get; private set; }
	}
}
