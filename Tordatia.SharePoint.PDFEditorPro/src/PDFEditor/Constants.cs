/*
 * Holds the PDF Editor's shared strings as compile-time constants: query string keys, command and
 * header names, fixed message texts, licence values, URL pieces and resource keys. Most resource
 * keys take their value from a ResourceManager constant, so a change there changes the key looked
 * up here. EDITOR_VERSION and error_occurred_page are the only literal resource keys.
 */
namespace Tordatia.SharePoint.PDFEditor
{
	/// <summary>
	/// Query keys, commands, texts and resource keys of the PDF Editor.
	/// </summary>
	public static class Constants
	{
		# region Query string, commands and headers

		/// <summary>
		/// Query string keys that identify the list and item to edit and the page to return to.
		/// </summary>
		public const string QUERYPARAM_LISTID = "ListId";
		public const string QUERYPARAM_LISTITEMID = "ItemId";
		public const string QUERYPARAM_SOURCEPAGE_URL = "Source";
		// {0} = the licence, escaped for a query string
		public const string QUERYPARAM_FORMAT_LICENSE = "license={0}";
		public const string NULL = "null";

		/// <summary>
		/// Attribute name and script for a button that sends the browser back to the source page;
		/// returning false from onclick cancels the click's default action, such as a postback.
		/// </summary>
		public const string LABEL_ONCLIENTCLICK = "onclick";
		// {0} = the source page URL, encoded for a JavaScript string
		public const string SCRIPT_GOTOSOURCELOCATION = "window.location.href = '{0}'; return false;";

		public const string COMMAND_SAVE = "Save";
		public const string COMMAND_SUBMIT_PDF_FORM = "SubmitPDFForm";
		public const string HEADER_FORM_HISTORY_PERSON = "FormHistoryPerson";

		/// <summary>
		/// Both texts are fixed English, not resource lookups; the leading space of the second lets
		/// it follow another message directly.
		/// </summary>
		public const string ERROR_MESSAGE_INVALID_SUBMIT = "The submitted request is not valid.";
		public const string ERROR_RESULT_NOTIFY_ADMIN = " Please notify your administrator.";

		# endregion Query string, commands and headers
		# region Licenses

		public const string FieldLicenseID = "licenseid";
		public const string LicenseStatusValid = "valid";

		# endregion Licenses
		# region Fields and URLs

		public const string TORDATIA_PDFEDITOR_STS = "TordatiaPDFEditorStatus";
		public const string URL_STRING_PROTOCOL = "://";
		public const string URL_PATH_SEPARATOR = "/";

		# endregion Fields and URLs
		# region Resource keys (TordatiaResourceBundle)

		/// <summary>
		/// Each key below takes its value from a ResourceManager constant, so the same text key is
		/// shared with that class.
		/// </summary>
		public const string RESOURCE_TORDATIA_TITLE = ResourceManager.PAGETITLE_PDFEDITOR;
		public const string RESOURCE_TORDATIA_VERSION = "EDITOR_VERSION";
		public const string RESOURCE_TORDATIA_SELECT_PDFDOCUMENT = ResourceManager.EXCEPTION_ITEM_NOT_SELECTED;
		public const string RESOURCE_TORDATIA_LIST_INVALID = ResourceManager.EXCEPTION_INTERNAL_INVALIDLIST;
		public const string RESOURCE_TORDATIA_UNSUPPORTED_FILETYPE = ResourceManager.EXCEPTION_UNSUPPORTED_FILE_FORMAT;
		public const string RESOURCE_TORDATIA_UNSUPPORTED_BROWSER_MESSAGE = ResourceManager.EXCEPTION_IE_NOT_SUPPORTED;
		public const string RESOURCE_TORDATIA_NOEDIT_PERMISSIONS = ResourceManager.MESSAGE_NO_WRITE_ACCESS;
		public const string RESOURCE_TORDATIA_NOEDIT_PERMISSIONS_DETAIL = ResourceManager.ERROR_NO_WRITE_ACCESS;
		public const string RESOURCE_TORDATIA_NOEDIT_RESTRICTED_3RDPARTY = ResourceManager.EXCEPTION_WATERMARKEREVENT_NOTSUPPORTED;
		public const string RESOURCE_TORDATIA_NO_SAVE = ResourceManager.ERROR_FILE_NO_LONGER_EXISTS;
		public const string RESOURCE_TORDATIA_CHECK_OUT_FAILED = ResourceManager.ERROR_CHECKOUT_FAILED;
		public const string RESOURCE_TORDATIA_CHECK_OUT_FAILED_UNEXPECTED = ResourceManager.ERROR_SAVE_FAILED;
		public const string RESOURCE_TORDATIA_DESTINATION_FILENAME_INVALID = ResourceManager.ERROR_INVALID_SUBMIT_PATH;
		public const string RESOURCE_TORDATIA_GENERAL_ERROR = ResourceManager.EXCEPTION_GENERAL;
		public const string RESOURCE_TORDATIA_EXCEPTION_DURING_EXCEPTIONPROCESSING = ResourceManager.EXCEPTION_DURING_EXCEPTIONPROCESSING;
		// {0} = the page URL
		public const string RESOURCE_TORDATIA_ERROROCCURRED_PAGE = "error_occurred_page";

		# endregion Resource keys (TordatiaResourceBundle)
	}
}
