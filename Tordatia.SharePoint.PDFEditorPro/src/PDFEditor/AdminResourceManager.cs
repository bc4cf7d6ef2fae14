/*
 * Holds the resource keys used by the administration pages and looks them up in the "Tordatia"
 * global resource file of the current ASP.NET application.
 */
using System.Web;

namespace Tordatia.SharePoint.PDFEditor
{
	public static class AdminResourceManager
	{
		/// <summary>
		/// Each constant is a key into the global "Tordatia" resources, not display text. The key
		/// must exist there for GetResourceString to return the localized string.
		/// </summary>
		public const string PAGETITLE_TORDATIA_MESSAGE = "tordatia_message";
		public const string EXCEPTION_DURING_EXCEPTIONPROCESSING = "exception_during_exceptionprocessing";
		public const string LICENSEGRID_HEADER_LICENSEDPRODUCT = "licensegrid_header_licensedproduct";
		public const string LICENSEGRID_HEADER_LICENSETYPE = "licensegrid_header_licensetype";
		public const string LICENSEGRID_HEADER_REMARKS = "licensegrid_header_remarks";
		public const string LICENSEGRID_HEADER_SUPPORTEXPIRY = "licensegrid_header_supportexpiry";
		public const string LICENSEGRID_HEADER_LICENSEEXPIRY = "licensegrid_header_licenseexpiry";
		public const string LICENSEEDITOR_INTERNALEXCEPTION_LICENSEIDREQUIRED = "licenseeditor_internalexception_licenseidrequired";
		public const string LICENSEEDITOR_INTERNALEXCEPTION_LICENSEDOESNOTEXIST = "licenseeditor_internalexception_licensedoesnotexist";
		public const string LICENSEEDITOR_TRACEMESSAGE_LICENSEDELETED = "licenseeditor_tracemessage_licensedeleted";
		public const string LICENSEEDITOR_TRACEMESSAGE_LICENSEUPDATED = "licenseeditor_tracemessage_licenseupdated";
		public const string LICENSEEDITOR_TRACEMESSAGE_LICENSEADDED = "licenseeditor_tracemessage_licenseadded";
		public const string LICENSEEDITOR_VALIDATION_INVALIDLICENSE = "licenseeditor_validation_invalidlicense";
		public const string LICENSEEDITOR_VALIDATION_INVALIDFORMAT = "licenseeditor_validation_invalidformat";
		public const string LICENSEEDITOR_VALIDATION_UNEXPECTEDERROR = "licenseeditor_validation_unexpectederror";

		/// <summary>
		/// Casts the looked-up resource to string, so a key that maps to a non-string resource
		/// throws InvalidCastException.
		/// </summary>
		public static string GetResourceString(string resourceKey)
		{
			return (string)HttpContext.GetGlobalResourceObject("Tordatia", resourceKey);
		}
	}
}
