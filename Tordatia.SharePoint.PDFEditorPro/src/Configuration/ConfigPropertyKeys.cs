namespace Tordatia.SharePoint.Configuration
{
	/// <summary>
	/// Keys of the settings that the solution reads through <see cref="STSAdmProperty"/>.
	/// </summary>
	public static class ConfigPropertyKeys
	{
		/// <summary>
		/// Field names (separated by ';', ',' or line breaks) whose values are not copied to a submitted form's file.
		/// </summary>
		public const string SKIP_METADATA_FIELDS_KEY = "PDFCONVERTER_SP_SKIP_METADATA_FIELDS";
	}
}
