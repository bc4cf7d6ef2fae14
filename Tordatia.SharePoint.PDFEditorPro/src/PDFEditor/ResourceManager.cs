/*
 * Holds the resource keys for page titles, exceptions, errors and messages, plus two helpers that
 * read resources. GetResourceString looks a key up in the TordatiaResourceBundle global resource
 * file through HttpContext and turns a missing or non-string result into an empty string, so
 * callers never receive null. ExtractResourceFile copies a manifest resource embedded in this
 * assembly into a byte array, returning null when no resource has that name.
 */
using System.Web;
using System.Reflection;
using System.IO;


namespace Tordatia.SharePoint.PDFEditor
{


	public static class ResourceManager
	{
		# region Constants

		// Page title constants
		public const string PAGETITLE_TORDATIA_MESSAGE = "tordatia_message";
		public const string PAGETITLE_PDFEDITOR = "pdf_editor_page_title";
		
		// Exception message constants
		public const string EXCEPTION_UNSUPPORTED_FILE_FORMAT = "exception_unsupported_file_format";
		/// <summary>
		/// These constants hold key strings passed to GetResourceString, not the display text
		/// itself.
		/// </summary>
		public const string EXCEPTION_GENERAL = "exception_general";
		public const string EXCEPTION_GENERAL_ADMIN_GUIDE = "exception_general_admin_guide";
		public const string EXCEPTION_DURING_EXCEPTIONPROCESSING = "exception_during_exceptionprocessing";
		public const string EXCEPTION_ITEM_NOT_SELECTED = "exception_item_not_selected";
		public const string EXCEPTION_IE_NOT_SUPPORTED = "exception_ie_not_supported";
		public const string EXCEPTION_FEATURE_NOT_ENABLED = "exception_feature_not_enabled";
		public const string EXCEPTION_INTERNAL_INVALIDLIST = "exception_internal_invalidlist";

		// Error Message constants
		public const string ERROR_FILE_NO_LONGER_EXISTS = "error_file_no_longer_exists";
		public const string ERROR_DOCUMENT_CHECKED_OUT_BY_OTHER_USER = "error_document_checked_out_by_other_user";
		public const string ERROR_NO_WRITE_ACCESS = "error_no_write_access";
		public const string ERROR_CHECKOUT_FAILED = "error_checkout_failed";
		public const string ERROR_SAVE_FAILED = "error_save_failed";
		public const string ERROR_INVALID_SUBMIT_PATH = "error_invalid_submit_path";


		public const string INFORMATION_MESSAGE_GENERALERROR = "information_message_generalerror";


		// Message constants
		public const string MESSAGE_FILE_CHECKED_OUT_BY_OTHER_UESR = "message_document_checked_out_by_other_user";
		public const string MESSAGE_NO_WRITE_ACCESS = "message_no_write_access";
		public const string MESSAGE_REALTIME_PROCESSING = "message_realtime_processing";


		// Watermarker event constants
		public const string EXCEPTION_WATERMARKEREVENT_NOTSUPPORTED = "watermarker_event_notsupported";

		# endregion Constants
		# region Resource Extraction

		public static string GetResourceString(string resourceKey)
		{
			string ret = HttpContext.GetGlobalResourceObject("TordatiaResourceBundle", resourceKey) as string;

			if (ret == null)
				ret = string.Empty;

			return ret;
		}

		public static byte[] ExtractResourceFile(string resourceFileName)
		{
			// The name must be the full, case-sensitive manifest resource name; the stream is
			// disposed once the bytes are copied or null is returned.
			using (Stream resFilestream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceFileName))
			{
				if (resFilestream == null)
					return null;

				byte[] ba = new byte[resFilestream.Length];
				resFilestream.Read(ba, 0, ba.Length);
				return ba;
			}
		}

		# endregion Resource Extraction
	}
}
