using System;
using Microsoft.SharePoint;

namespace Tordatia.SharePoint.PDFEditor
{
	/// <summary>
	/// Class to give a basic mechanism to validate if the folder path provided
	/// by the user can exists and is valid in terms of the SP folder strucutre
	/// This class also provides read/write access checks, by leveraging the 
	/// user security token provided
	/// </summary>
	public class UserContextFolder : IDisposable
	{
		/// <summary>
		/// Stay null when the instance is built with the two-argument constructor; they are only
		/// set, and then owned and disposed here, when the user-token constructor opens them.
		/// </summary>
		private SPSite _site;
		private SPWeb _web;
		private SPFolder _contextFolder;
		private bool _isElevatedAccess;

		/// <summary>
		/// Constructor to initialise the context folder object under the current Elevated Access
		/// (SPWeb instance already leveraged by SharePoint caller is used)
		/// </summary>
		/// <param name="web">Current SPWebsite Object</param>
		/// <param name="folderPath">Input relative or absolute folder path to be checked</param>
		public UserContextFolder (SPWeb web, string folderPath)
		{
			// Any failure, including a null folderPath, leaves the folder null, so callers see
			// Exists as false rather than an exception.
			try
			{
				_isElevatedAccess = true;

				// The path is resolved with the caller's web before elevation; only the folder
				// lookup runs inside the elevated block.
				string completeFolderPath = GetFolderCompleteUrl ( web, folderPath);

				SPSecurity.RunWithElevatedPrivileges(delegate()
				{
					_contextFolder = GetFolderFromSPWeb(completeFolderPath, web);
				});
			}
			catch
			{
				_contextFolder = null;
			}
		}

		/// <summary>
		/// Constructor to initialise the context folder object, for the passed user, if
		/// no elevated access needs to be enforced
		/// </summary>
		/// <param name="web">Current Website object (outside elevated context)</param>
		/// <param name="folderPath">Input relative or absolute folder path to be checked</param>
		/// <param name="user">Current Context user, for whom checks need to be performed</param>
		public UserContextFolder ( SPWeb web, string folderPath, SPUser user)
		{
			try
			{
				_isElevatedAccess = false;

				string completeFolderPath = GetFolderCompleteUrl(web, folderPath);
				// The site is opened with the user's token, so the folder lookup sees only what
				// that user can see.
				_site = new SPSite(completeFolderPath, user.UserToken);
				_web = _site.OpenWeb();
				_contextFolder = GetFolderFromSPWeb(completeFolderPath, _web);
			}
			catch
			{
				_contextFolder = null;
			}
		}

		/// <summary>
		/// Property to identify if the context folder exists
		/// </summary>
		public bool Exists
		{
			get
			{
				return (_contextFolder != null);
			}
		}

		/// <summary>
		/// Function to identify if the passed user has write access to the context folder
		/// </summary>
		/// <param name="user">User whose permissions are checked</param>
		/// <returns>true/false</returns>
		public bool DoesUserHaveWritePermissions (SPUser user)
		{
			// Only instances created with the two-argument constructor pass this check.
			if (! this._isElevatedAccess)
				throw new InvalidOperationException ("This procedure cannot be called on an Elevated access instance");

			bool ret_val = false;

			if ( Exists)			
			{
				// A folder with no list item, such as a library root, is checked against its
				// parent list instead.
				if ( _contextFolder.Item == null)
				{
					ret_val = _contextFolder.ParentWeb.Lists [_contextFolder.ParentListId].DoesUserHavePermissions (user, SPBasePermissions.AddListItems);
				}
				else
				{
					ret_val = _contextFolder.Item.DoesUserHavePermissions (user, SPBasePermissions.AddListItems);
				}
			}

			return ret_val;
		}

		/// <summary>
		/// Returns the context folder the caller can use after instantiating the class
		/// </summary>
		public SPFolder ContextFolder
		{
			get
			{
				return _contextFolder;
			}
		}

		/// <summary>
		/// Generalized function to identify the url of the context folder
		/// </summary>
		/// <param name="web">SPWeb object to be used to calculate the destination url</param>
		/// <param name="inputFolderPath">Input folder path to be used for url identification</param>
		/// <returns>complete folder url</returns>
		public string GetFolderCompleteUrl ( SPWeb web, string inputFolderPath)
		{
			string completefolderPath = string.Empty;

			if (inputFolderPath.IndexOf (Constants.URL_STRING_PROTOCOL) < 0)
			{
				if (inputFolderPath.StartsWith(Constants.URL_PATH_SEPARATOR))
				{
					completefolderPath = PathTokens.GetSchemeAndAuthority(web.Site.Url) + inputFolderPath;
				}
				else
				{
					completefolderPath = web.Url + Constants.URL_PATH_SEPARATOR + inputFolderPath;
				}
			}
			else
			{
				completefolderPath = inputFolderPath;
			}
			
			return completefolderPath;
		}

		/// <summary>
		/// Generalized function to determine the context folder from the corresponding
		/// input url string
		/// </summary>
		/// <param name="folderPath">Folder path for which folder structure needs to be extracted</param>
		/// <param name="web">SPWeb object to be used to perform the extraction</param>
		/// <returns>Context folder determined from the contents</returns>
		public SPFolder GetFolderFromSPWeb(string folderPath, SPWeb web)
		{
			SPFolder contextFolder;

			try
			{
				contextFolder = web.GetFolder (folderPath);

				// GetFolder returns an object even for a missing folder, so Exists decides whether
				// null is returned.
				if (! contextFolder.Exists)
				{
					contextFolder = null;
				}
			}
			catch
			{
				contextFolder = null;
			}

			return contextFolder;
		}

		/// <summary>
		/// Dispose method for User Context Folder
		/// </summary>
		public void Dispose ()
		{
			try
			{
				// The web is disposed before the site that opened it. Errors are ignored so that
				// Dispose never throws out of a using block.
				if (_web != null)
					_web.Dispose ();
				if (_site != null)
					_site.Dispose ();
			}
			catch (Exception)
			{
			}
		}
	}
}
