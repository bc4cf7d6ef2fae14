namespace Tordatia.SharePoint.PDFEditor
{
	/// <summary>
	/// Fixed identifiers of the solution.
	/// </summary>
	public static class Resources
	{
		/// <summary>
		/// Id of the farm feature, whose receiver is FarmFeatureReceiver.
		/// </summary>
		public const string MainFeatureID = "39cf1c09-08c3-4368-9d05-020ab767cede";
	}
}
