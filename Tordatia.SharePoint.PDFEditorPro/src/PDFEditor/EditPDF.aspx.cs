/*
 * Drives a layouts page that opens a PDF from a document library in an in-browser editor and
 * accepts the edited file back. The first GET validates the ListId and ListItemId query
 * parameters, picks the license, view mode and read-only state, and records the list and item ids
 * in view state along with a file stamp. Postbacks do not render the editor. They revalidate the
 * query, run a Save or a SubmitPDFForm command, and report the outcome only through response
 * headers. Save overwrites the source file only if the client's stamp still matches the server's.
 * SubmitPDFForm writes the posted file to a resolved destination instead.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint;
using System.Web;
using System.IO;
using System.Threading;
using System.Web.UI.WebControls;
using Tordatia.SharePoint.Diagnostics;
using System.Security.Cryptography;

namespace Tordatia.SharePoint.PDFEditor
{
	/// <summary>
	/// Anonymous access depends on the web's settings, as set out in AllowAnonymousAccess below.
	/// </summary>
	public class EditPDF : UnsecuredLayoutsPageBase
	{
		protected const string FIELD_NAME_MODIFIED_FILE = "ModifiedFile";
		protected const string FIELD_NAME_TORDATIA_COMMAND = "Command";
		protected const string FIELD_NAME_CURRENT_DOCUMENT_INFO = "DocumentInfo";

		protected const string COMMAND_SAVE = "Save";
		protected const string COMMAND_SUBMIT_PDF_FORM = "SubmitPDFForm";

		/// <summary>
		/// These response header names carry the result of a postback command back to the client
		/// script.
		/// </summary>
		protected const string HEADER_ACTION_RESULT = "ActionResult";
		protected const string HEADER_ACTION_ERROR = "Error";
		protected const string HEADER_UP_TO_DATE_DOCUMENT_INFO = "NewDocumentInfo";
		protected const string HEADER_SUBMIT_SUCCESS_REDIRECT_URL = "SubmitRedirectURL";

		protected const string ACTION_RESULT_OK = "OK";
		protected const string ACTION_RESULT_CHECKIN_FAILED = "CheckInFailed";
		protected const string ACTION_RESULT_ERROR = "Error";
		protected const string ACTION_RESULT_DOCUMENT_CHANGED_SINCE_LOAD = "DocumentChangedSinceLoad";

		protected const string PDF_FORM_VIEWMODE_DEFAULT = "Default";
		protected const string PDF_FORM_VIEWMODE_FILLFORM = "FillForm";

		/// <summary>
		/// These three names are resolved once when the type loads. The first two are view-state
		/// keys for the list and item ids, and the third is the request field holding the client's
		/// file stamp.
		/// </summary>
		private static readonly string FIELD_NAME_TORDATIA_LIST_ID = StringResolver.ResolveString(-1162471613);
		private static readonly string FIELD_NAME_TORDATIA_ITEM_ID = StringResolver.ResolveString(-1162471594);
		private static readonly string FIELD_NAME_TORDATIA_DOCUMENTINFO = StringResolver.ResolveString(-1162473059);

		protected Label lblErrorMessage;
		protected Label lblTordatiaVersion;
		protected Button btnCancelOnly;
		protected EncodedLiteral literalPageTitle1;
		protected EncodedLiteral literalPageTitle2;
		protected Panel pnlOnlyCancelButton;
		protected Panel pnlPSPDFKit;

		/// <summary>
		/// Filled in by ValidateQueryParameters on each request. They stay null on a postback whose
		/// validation failed and was swallowed.
		/// </summary>
		private SPList sourceList;
		private SPListItem sourceItem;

		#region Properties
		private String _SourceFileURL;
		public String SourceFileURL { get { return _SourceFileURL; } }

		private String _SourceListId;
		public String SourceListId { get { return _SourceListId; } }

		private String _SourceItemId;
		public String SourceItemId { get { return _SourceItemId; } }

		private String _SourcePageURL;
		public String SourcePageURL { get { return _SourcePageURL; } }

		private String _LicenseParameter;
		public String LicenseParameter { get { return _LicenseParameter; } }

		private String _CurrentUserName;
		public String CurrentUserName { get { return _CurrentUserName; } }

		private String _CurrentPrincipalName;
		public String CurrentPrincipalName { get { return _CurrentPrincipalName; } }

		private String _StartupMessage;
		public String StartupMessage { get { return _StartupMessage; } }

		private String _CurrentDocumentInfo;
		public String CurrentDocumentInfo { get { return _CurrentDocumentInfo; } }

		private bool _IsReadOnlyView = false;
		public bool IsReadOnlyView { get { return _IsReadOnlyView; } }

		private string _PDFFormViewMode;
		public string PDFFormViewMode { get { return _PDFFormViewMode; } }

		private string _PrintQuality;
		public string PrintQuality { get { return _PrintQuality; } }
		#endregion

		#region Private/Protected
		/// <summary>
		/// Passes the list and item ids kept in view state to DocumentLibraryItemExists. Both
		/// commands refuse to write with the no-save message when this returns false.
		/// </summary>
		private bool CheckForReadOnlyView()
		{
			return SharePointFileHelper.DocumentLibraryItemExists(Web, (string)ViewState[FIELD_NAME_TORDATIA_LIST_ID], (string)ViewState[FIELD_NAME_TORDATIA_ITEM_ID]);
		}

		/// <summary>
		/// A posted file is accepted only when the view-state ids match the ids derived again from
		/// the query string, when a non-empty ModifiedFile upload is present, and when sourceItem
		/// was resolved. A post whose query points at a different item than the one originally
		/// loaded therefore fails.
		/// </summary>
		private bool IsValidFileUpload()
		{
			return ViewState[FIELD_NAME_TORDATIA_LIST_ID] != null
				&& (string)ViewState[FIELD_NAME_TORDATIA_LIST_ID] == SourceListId
				&& ViewState[FIELD_NAME_TORDATIA_ITEM_ID] != null
				&& (string)ViewState[FIELD_NAME_TORDATIA_ITEM_ID] == SourceItemId
				&& Request.Files[FIELD_NAME_MODIFIED_FILE] != null
				&& Request.Files[FIELD_NAME_MODIFIED_FILE].InputStream != null
				&& Request.Files[FIELD_NAME_MODIFIED_FILE].InputStream.Length > 0
				&& sourceItem != null;
		}

		/// <summary>
		/// Anonymous users are allowed whenever the web's anonymous state is anything other than
		/// Disabled.
		/// </summary>
		protected override bool AllowAnonymousAccess
		{
			get
			{
				return SPContext.Current.Web.AnonymousState != SPWeb.WebAnonymousState.Disabled;
			}
		}
		#endregion

		/// <summary>
		/// Both query parameters are required. Empty or whitespace values, and values equal to
		/// Constants.NULL ignoring case, throw ItemNotSelected.
		/// </summary>
		private void ValidateQueryParameters()
		{
			string listIdQueryParam = Request.QueryString[Constants.QUERYPARAM_LISTID];
			string listItemIdQueryParam = Request.QueryString[Constants.QUERYPARAM_LISTITEMID];

			if (string.IsNullOrWhiteSpace(listIdQueryParam) || Constants.NULL.Equals(listIdQueryParam, StringComparison.OrdinalIgnoreCase) ||
				string.IsNullOrWhiteSpace(listItemIdQueryParam) || Constants.NULL.Equals(listItemIdQueryParam, StringComparison.OrdinalIgnoreCase))
			{
				throw new TordatiaException(ExceptionType.ItemNotSelected, ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_SELECT_PDFDOCUMENT));
			}

			// Get the source list
			sourceItem = null;
			SPFile sourceFile;

			try
			{
				// A list id that is not a Guid, or that names no list in this web, is wrapped as
				// InvalidList.
				sourceList = Web.Lists[new Guid(listIdQueryParam)];
			}
			catch(Exception ex)
			{
				throw new TordatiaException(ExceptionType.InvalidList, ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_LIST_INVALID), ex);
			}

			// Only epxose the EditPDF if document library
			if (sourceList is SPDocumentLibrary)
			{
				// Get the source item
				try
				{
					// Only the part before the first '^' is used as the item id, and empty parts
					// are dropped. For example, "12^abc" and "^12" both give item 12. A
					// non-numeric value is wrapped as ItemNotSelected.
					string[] row = listItemIdQueryParam.Split(new string[] { "^" }, StringSplitOptions.RemoveEmptyEntries);
					sourceItem = sourceList.GetItemById(Convert.ToInt32(row[0]));
					sourceFile = sourceItem.File;
				}
				catch (Exception ex)
				{
					throw new TordatiaException(ExceptionType.ItemNotSelected, ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_SELECT_PDFDOCUMENT), ex);
				}

				if (sourceFile != null)
				{
					string sourceUrl = sourceFile.Name; // Name is the filename

					if (string.IsNullOrWhiteSpace(sourceUrl))
					{
						throw new TordatiaException(ExceptionType.ItemNotSelected, ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_SELECT_PDFDOCUMENT));
					}

					// The extension check ignores case, so "Form.PDF" passes. "Memo.docx" throws
					// UnsupportedFileType with ".docx" put into the message.
					if (!sourceUrl.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
					{
						string extension = Path.GetExtension(sourceUrl);
						string message = String.Format(ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_UNSUPPORTED_FILETYPE), extension);

						throw new TordatiaException(ExceptionType.UnsupportedFileType, message);
					}

					_SourceFileURL = GetDocumentUrl(sourceFile.ServerRelativeUrl);
					_SourceListId = sourceList.ID.ToString();
					_SourceItemId = sourceItem.ID.ToString();
				}
				else
				{
					throw new TordatiaException(ExceptionType.ItemNotSelected, ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_SELECT_PDFDOCUMENT));
				}
			}
			else
			{
				throw new TordatiaException(ExceptionType.InvalidList, ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_LIST_INVALID));
			}
		}
		
		/// <summary>
		/// EnsureFeatureEnabled runs outside both try blocks, so an exception from it does not
		/// reach the error label or the action-error headers. ScriptTimeout is raised to 1800
		/// seconds to allow for slow uploads.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			SharePointFileHelper.EnsureFeatureEnabled(Web);
			Server.ScriptTimeout = 1800;

			if (!IsPostBack)
			{
				base.OnLoad(e);

				try
				{
					// A missing source page, the Constants.NULL text, or a URL that is not
					// relative, http or https falls back to the referrer, and then to the web URL.
					_SourcePageURL = HttpUtility.HtmlDecode(Request.QueryString[Constants.QUERYPARAM_SOURCEPAGE_URL]);

					if (String.IsNullOrWhiteSpace(SourcePageURL) || Constants.NULL.Equals(SourcePageURL, StringComparison.OrdinalIgnoreCase) || !IsNavigableUrl(SourcePageURL))
					{
						_SourcePageURL = Request.UrlReferrer == null ? Web.Url : Request.UrlReferrer.ToString();
					}

					// The URL is JavaScript-string-encoded because it is placed inside the
					// client-side script of the Cancel button.
					btnCancelOnly.Attributes.Add(Constants.LABEL_ONCLIENTCLICK, String.Format(Constants.SCRIPT_GOTOSOURCELOCATION, HttpUtility.JavaScriptStringEncode(SourcePageURL)));

					// Set the page title and heading
					literalPageTitle1.Text = literalPageTitle2.Text = ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_TITLE);
					SetCommonFooterInfo();

					// Browser names come from StringResolver. A match throws BrowserNotSupported,
					// which ProcessException shows as the message.
					if (StringResolver.ResolveString(-1162473344).Equals(Request.Browser.Browser, StringComparison.OrdinalIgnoreCase)
						|| StringResolver.ResolveString(-1162473335).Equals(Request.Browser.Browser, StringComparison.OrdinalIgnoreCase))
					{
						string message = ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_UNSUPPORTED_BROWSER_MESSAGE);

						throw new TordatiaException(ExceptionType.BrowserNotSupported, message);
					}

					// When no license matches the request authority, LicenseParameter stays null.
					LicenseStoreEntry license = LicenseStoreManager.GetInstance().GetBestLicenseForAuthority(Request.Url.Authority);

					if (license != null)
					{
						_LicenseParameter = String.Format(Constants.QUERYPARAM_FORMAT_LICENSE, HTMLEncodeLicense(license.License));
					}

					_PrintQuality = SharePointFileHelper.GetPrintQuality();

					// Must run before the view-state writes and the later sourceItem calls,
					// because it sets sourceList, sourceItem and the three source properties.
					ValidateQueryParameters(); // Throws Exceptions when not valid

					ViewState[FIELD_NAME_TORDATIA_LIST_ID] = SourceListId;
					ViewState[FIELD_NAME_TORDATIA_ITEM_ID] = SourceItemId;

					SPUser currentUser = SPContext.Current.Web.CurrentUser;

					_CurrentUserName = HttpUtility.JavaScriptStringEncode(currentUser.Name);
					_CurrentPrincipalName = HttpUtility.JavaScriptStringEncode(SharePointFileHelper.GetUserAccountName(currentUser));
					_PDFFormViewMode = PDF_FORM_VIEWMODE_DEFAULT;

					// Users not listed on the item only get to fill in the form
					List<SPUser> viewAsFormFillInGroups;
					string viewAsFormFillInGroupIds;
					string viewAsFormFillInGroupNames;

					SharePointFileHelper.ReadUserAndUrlFields(sourceItem, out viewAsFormFillInGroups, out viewAsFormFillInGroupIds, out viewAsFormFillInGroupNames);

					// For example, if the item lists users 5 and 9, user 9 gets Default and user 7
					// gets FillForm. A null or empty list keeps Default.
					if (viewAsFormFillInGroups != null && viewAsFormFillInGroups.Count > 0)
					{
						_PDFFormViewMode = PDF_FORM_VIEWMODE_FILLFORM;

						foreach (SPUser g in viewAsFormFillInGroups)
						{
							if (g.ID == Web.CurrentUser.ID)
							{
								_PDFFormViewMode = PDF_FORM_VIEWMODE_DEFAULT;
								break;
							}
						}
					}

					// The read-only checks run only in Default mode and are tried in order. The
					// first match sets the startup message, so a checkout by someone else takes
					// precedence over missing permissions or a policy restriction.
					if (PDFFormViewMode == PDF_FORM_VIEWMODE_DEFAULT)
					{
						if (SharePointFileHelper.IsCheckedOutByOther(sourceItem.File, Web.CurrentUser))
						{
							_IsReadOnlyView = true;
							_StartupMessage = HttpUtility.JavaScriptStringEncode(SharePointFileHelper.GetCheckedOutWarningMessage(sourceItem.File));
						}
						else if (!sourceItem.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.AddListItems))
						{
							_IsReadOnlyView = true;
							_StartupMessage = HttpUtility.JavaScriptStringEncode(ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_NOEDIT_PERMISSIONS));
						}
						else if (new PdfOperationPolicy(Web, sourceList, sourceItem, Tordatia.SharePoint.DocumentConverter.PDF.Events.EventType.Open).ShouldApplyToFormat(sourceItem.File.Name))
						{
							_IsReadOnlyView = true;
							_StartupMessage = HttpUtility.JavaScriptStringEncode(ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_NOEDIT_RESTRICTED_3RDPARTY));
						}
					}

					// return filestamp for checking if someone else modified the file in time in between openinging and selecting save
					_CurrentDocumentInfo = GetFileStamp(sourceItem.File);

					// The editor panel is shown only when every step above succeeded.
					// ProcessException hides it on failure.
					pnlPSPDFKit.Visible = true;
				}
				catch (ThreadAbortException)
				{
					// Do nothing
				}
				catch (Exception ex)
				{
					// ThreadAbortException, such as one raised by Response.End, is caught above so
					// that it is not shown as an error.
					ProcessException(ex);
				}
			}
			// Disable loading of master page content on save
			else
			{
				try
				{
					// On postback the editor and the Cancel-only panel are both hidden, so the
					// client relies on the headers rather than on page content.
					base.OnLoad(e);

					pnlPSPDFKit.Visible = false;
					pnlOnlyCancelButton.Visible = false;

					try
					{
						// A validation failure here is ignored on purpose. sourceItem then stays
						// null, and IsValidFileUpload turns the request into an invalid-submit
						// error.
						ValidateQueryParameters();
					}
					catch { }

					string command = Request[FIELD_NAME_TORDATIA_COMMAND];

					if (PDFEditor.Constants.COMMAND_SAVE.Equals(command))
					{
						CommandSave();
					}
					else if (PDFEditor.Constants.COMMAND_SUBMIT_PDF_FORM.Equals(command))
					{
						CommandSubmitPDFForm();
					}
					else
					{
						ReturnActionError(Constants.ERROR_MESSAGE_INVALID_SUBMIT);
					}
				}
				catch (Exception ex)
				{
					// Any other exception from a command comes back as its own message in the
					// Error header and is also logged.
					ReturnActionError(ex.Message);
					EventLog.WriteEntry(ex);
				}
			}
		}

		private void CommandSave()
		{
			// Errors are reported through the ActionResult and Error headers, so the status stays
			// 200 even on failure.
			Response.StatusCode = 200;

			// Check for edit potential as specified in the postback field
			if (IsValidFileUpload())
			{
				if (!CheckForReadOnlyView())
				{
					ReturnActionError(ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_NO_SAVE));
				}
				else
				{
					string clientBaseVersion = Request[FIELD_NAME_TORDATIA_DOCUMENTINFO];
					// Comparing stamps detects a file that changed after the page loaded. A
					// mismatch leaves the file untouched and returns the server's current stamp
					// with DocumentChangedSinceLoad.
					string serverCurrentVersion = GetFileStamp(sourceItem.File);

					// If the cient based version identifier and the server version identifier are the same we can save the file.
					if (serverCurrentVersion.Equals(clientBaseVersion))
					{
						// Editing document as currently logged on user
						if (SharePointFileHelper.IsCheckedOutByOther(sourceItem.File, Web.CurrentUser))
						{
							ReturnActionError(SharePointFileHelper.GetCheckedOutErrorMessage(sourceItem.File));
						}
						else if (!sourceItem.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser, SPBasePermissions.AddListItems))
						{
							ReturnActionError(ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_NOEDIT_PERMISSIONS_DETAIL));
						}
						else
						{
							// Make sure we can write to the file
							try
							{
								// A TordatiaException thrown from this catch is not caught by the
								// sibling catch below, so types other than CheckoutFailed go back
								// to OnLoad's handler.
								SharePointFileHelper.WriteFileContent(Request.Files[FIELD_NAME_MODIFIED_FILE].InputStream, sourceItem.File);
							}
							catch (TordatiaException muhEx)
							{
								if (muhEx.ExceptionType == ExceptionType.CheckoutFailed)
								{
									ReturnActionError(ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_CHECK_OUT_FAILED));
									return;
								}
								else
								{
									throw;
								}
							}
							catch (Exception ex)
							{
								ReturnActionError(ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_CHECK_OUT_FAILED_UNEXPECTED));
								EventLog.WriteEntry(ex);
								return;
							}

							// The new stamp is returned so that the client can save again without
							// getting a spurious DocumentChangedSinceLoad.
							Response.AppendHeader(HEADER_UP_TO_DATE_DOCUMENT_INFO, GetFileStamp(sourceItem.File));
							Response.AppendHeader(HEADER_ACTION_RESULT, ACTION_RESULT_OK);
							Response.AppendHeader(HEADER_ACTION_ERROR, String.Empty);
						}
					}
					else
					{
						// If the document versions don't match, let parent page know and refresh.
						Response.AppendHeader(HEADER_UP_TO_DATE_DOCUMENT_INFO, serverCurrentVersion);
						Response.AppendHeader(HEADER_ACTION_RESULT, ACTION_RESULT_DOCUMENT_CHANGED_SINCE_LOAD);
						Response.AppendHeader(HEADER_ACTION_ERROR, String.Empty);
					}
				}
			}
			else
			{
				ReturnActionError(Constants.ERROR_MESSAGE_INVALID_SUBMIT);
			}
		}

		/// <summary>
		/// Runs the same upload checks as CommandSave but writes the posted file to a destination
		/// read from the item's fields instead of overwriting the source. It does not compare file
		/// stamps.
		/// </summary>
		private void CommandSubmitPDFForm()
		{
			Response.StatusCode = 200;

			// Check for edit potential as specified in the postback field
			if (IsValidFileUpload())
			{
				if (!CheckForReadOnlyView())
				{
					ReturnActionError(ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_NO_SAVE));
				}
				else
				{
					string destination;
					SPFile destFile;
					string destinationFolder;
					SPFolder destinationSPFolder;
					SPWeb destinationWeb;
					string formHistoryPerson;
					List<SPUser> groups;
					string destinationPath;

					// Here the second out value is used as the destination, and the third, if
					// present, is sent back in the form-history-person header.
					SharePointFileHelper.ReadUserAndUrlFields(sourceItem, out groups, out destination, out formHistoryPerson);
					
					if (!string.IsNullOrWhiteSpace(formHistoryPerson))
					{
						Response.AddHeader(Constants.HEADER_FORM_HISTORY_PERSON, formHistoryPerson);
					}

					// Destination specified might not exist
					try
					{
						SharePointFileHelper.ResolveDestination(destination, Web, sourceItem.File, out destinationSPFolder, out destinationFolder);
					}
					catch (TordatiaException muhEx)
					{
						// Destination problems the user can act on become action errors. Any other
						// type is thrown again to OnLoad's handler.
						switch (muhEx.ExceptionType)
						{
							case ExceptionType.InvalidDestination:
							case ExceptionType.InvalidDestinationFolder:
							case ExceptionType.UserDoesNotHaveRightsToDestinationFolder:
								ReturnActionError(muhEx.Message);
								return;
							default:
								throw muhEx; // Rethrow the exception
						}
					}

					// The folder template is filled with the source file name, the user's display
					// and account names, and the server's local time.
					destinationPath = PathTokens.ReplaceTemplateTokens(destinationFolder, sourceItem.File.Name, Web.CurrentUser.Name, SharePointFileHelper.GetUserAccountName(Web.CurrentUser), DateTime.Now);

					try
					{
						destFile = SharePointFileHelper.GetDestinationFile(destinationSPFolder, destinationPath);
					}
					catch (TordatiaException muhEx)
					{
						if (muhEx.ExceptionType == ExceptionType.FileCheckedOutByOtherUser || muhEx.ExceptionType == ExceptionType.DestinationPathTooLong)
						{
							ReturnActionError(muhEx.Message);
							return;
						}
						else
						{
							throw;
						}
					}

					// Make sure the copy worked and we're not overwriting the source
					if (destFile.ServerRelativeUrl == sourceItem.File.ServerRelativeUrl)
					{
						// We should not be able to overwrite the source with the destination
						ReturnActionError(ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_DESTINATION_FILENAME_INVALID) + Constants.ERROR_RESULT_NOTIFY_ADMIN);
						return;
					}

					destinationWeb = destinationSPFolder.ParentWeb;

					try
					{
						// The upload writes into the web that owns the destination folder, which
						// can differ from the current web.
						SharePointFileHelper.UploadOutputFile(Request.Files[FIELD_NAME_MODIFIED_FILE].InputStream, destinationWeb, destFile, sourceItem.File, true);
					}
					catch (TordatiaException muhEx)
					{
						if (muhEx.ExceptionType == ExceptionType.CheckoutFailed)
						{
							ReturnActionError(ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_CHECK_OUT_FAILED));
							return;
						}
						else
						{
							throw;
						}
					}
					catch (Exception ex)
					{
						ReturnActionError(ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_CHECK_OUT_FAILED_UNEXPECTED));
						EventLog.WriteEntry(ex);
						return;
					}
					
					Response.AppendHeader(HEADER_ACTION_RESULT, ACTION_RESULT_OK);
					Response.AppendHeader(HEADER_ACTION_ERROR, String.Empty);
				}
			}
			else
			{
				ReturnActionError(Constants.ERROR_MESSAGE_INVALID_SUBMIT);
			}
		}

		/// <summary>
		/// Callers return right after this call, so exactly one ActionResult and Error pair is sent
		/// per failed command.
		/// </summary>
		private void ReturnActionError(string message)
		{
			Response.AppendHeader(HEADER_ACTION_RESULT, ACTION_RESULT_ERROR);
			Response.AppendHeader(HEADER_ACTION_ERROR, message);
		}

		/// <summary>
		/// Only a TordatiaException message is shown as it stands. Other exceptions get the generic
		/// text plus a resolved suffix and are also logged with the page URL. Every exception ends
		/// in the EventLog.WriteEntry(ex) call.
		/// </summary>
		private void ProcessException(Exception ex)
		{
			try
			{
				if (ex is TordatiaException)
				{
					lblErrorMessage.Text = ex.Message;
				}
				else
				{
					lblErrorMessage.Text = ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_GENERAL_ERROR);
					lblErrorMessage.Text += StringResolver.ResolveString(-1162472738) + ResourceManager.GetResourceString(StringResolver.ResolveString(-1162472721));
					EventLog.WriteEntry(String.Format(ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_ERROROCCURRED_PAGE), Request.Url.ToString()), ex);
				}

				pnlOnlyCancelButton.Visible = true;
				pnlPSPDFKit.Visible = false;

				EventLog.WriteEntry(ex);
			}
			catch (Exception exc)
			{
				string msg = ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_EXCEPTION_DURING_EXCEPTIONPROCESSING);
				lblErrorMessage.Text = String.Format(msg, exc.Message); // Something is really wrong (Can't open settings file etc). Not even the exception handler can process the issue

				pnlOnlyCancelButton.Visible = true;
				pnlPSPDFKit.Visible = false;
			}
		}

		/// <summary>
		/// Reads AssemblyFileVersionAttribute from Assembly.GetCallingAssembly. If that attribute
		/// is absent, .Version throws, and OnLoad's catch passes the exception to ProcessException.
		/// </summary>
		private void SetCommonFooterInfo()
		{
			string version = ((System.Reflection.AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(System.Reflection.Assembly.GetCallingAssembly(), typeof(System.Reflection.AssemblyFileVersionAttribute))).Version;
			string versionFormatingText = ResourceManager.GetResourceString(Constants.RESOURCE_TORDATIA_VERSION);
			lblTordatiaVersion.Text = String.Format(versionFormatingText, version);
		}

		/// <summary>
		/// The stamp has the form "hash:ticks:length", for example "H:100:2048" for an MD5 Base64
		/// text H, TimeLastModified ticks 100 and a 2048-byte file. Any change to content, time or
		/// size gives a different stamp. The whole file is read to compute it.
		/// </summary>
		private string GetFileStamp(SPFile file)
		{
			MD5CryptoServiceProvider checksum = new MD5CryptoServiceProvider();
			byte[] md5Hash = checksum.ComputeHash(file.OpenBinary());

			return String.Format("{0}:{1}:{2}", Convert.ToBase64String(md5Hash), file.TimeLastModified.Ticks, file.Length);
		}

		/// <summary>
		/// Trims the license and applies four string substitutions, taken in order from
		/// StringResolver, before the text goes into the license query format.
		/// </summary>
		private string HTMLEncodeLicense(string license)
		{
			return license.Trim()
				.Replace(StringResolver.ResolveString(-1162474483), StringResolver.ResolveString(-1162472567))
				.Replace(StringResolver.ResolveString(-1162472554), StringResolver.ResolveString(-1162472546))
				.Replace(StringResolver.ResolveString(-1162472537), StringResolver.ResolveString(-1162472529))
				.Replace(StringResolver.ResolveString(-1162472524), StringResolver.ResolveString(-1162472516));
		}

		private static bool IsNavigableUrl(string url)
		{
			Uri uri;

			if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out uri))
			{
				return false;
			}

			return !uri.IsAbsoluteUri || uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
		}

		/// <summary>
		/// The placeholders use only letters, digits and underscores, which UrlEncode leaves
		/// unchanged. For example, "/sites/a b/Doc+1.pdf" becomes "/sites/a+b/Doc+1.pdf": the space
		/// is encoded as '+', and the original '+' and '/' are restored.
		/// </summary>
		private string GetDocumentUrl(string rootUrl)
		{
			// Replace separators by placeholders so they survive URL encoding:
			string slashEntityString = "_04_49_5A_SLASH";
			string backslashEntityString = "_03_36_6B_BACKSLASH";
			string plusEntityString = "_02_25_AC_PLUS";

			string temp = rootUrl.Replace("/", slashEntityString)
				.Replace(@"\", backslashEntityString)
				.Replace("+", plusEntityString);

			temp = HttpUtility.UrlEncode(temp);
			temp = temp.Replace(plusEntityString, "+");
			temp = temp.Replace(backslashEntityString, @"\");
			temp = temp.Replace(slashEntityString, "/");

			return temp;
		}
	}
}
