using System;

namespace Tordatia.SharePoint.PDFEditor
{
	/// <summary>
	/// URL and file name pieces, and the tokens of an output file name template.
	/// </summary>
	public static class PathTokens
	{
		# region Tokens

		public const string TOKEN_FILENAME = "%FILENAME%";
		public const string TOKEN_USERNAME = "%USERNAME%";
		public const string TOKEN_ACCOUNTNAME = "%ACCOUNTNAME%";
		public const string TOKEN_DATE = "%DATE%";
		public const string TOKEN_TIME = "%TIME%";

		# endregion Tokens

		/// <summary>
		/// Scheme and authority of an absolute URL ("http://host:port"), as written in the URL.
		/// </summary>
		/// <param name="url">Absolute URL</param>
		public static string GetSchemeAndAuthority(string url)
		{
			// The search starts just past the protocol marker so its own separators are skipped;
			// when no separator follows the authority, the whole URL is returned.
			int end = url.IndexOf(Constants.URL_PATH_SEPARATOR, url.IndexOf(Constants.URL_STRING_PROTOCOL) + Constants.URL_STRING_PROTOCOL.Length);

			return (end < 0) ? url : url.Substring(0, end);
		}

		/// <summary>
		/// Extension of a file name, with the dot ("" when it has none).
		/// </summary>
		/// <param name="name">File name</param>
		public static string GetExtension(string name)
		{
			// Only the last dot counts, so "a.b.pdf" gives ".pdf" and ".x" gives ".x".
			int dot = name.LastIndexOf('.');

			return (dot < 0) ? string.Empty : name.Substring(dot);
		}

		/// <summary>
		/// File name without its extension.
		/// </summary>
		/// <param name="name">File name</param>
		public static string StripExtension(string name)
		{
			int dot = name.LastIndexOf('.');

			return (dot < 0) ? name : name.Substring(0, dot);
		}

		/// <summary>
		/// Replaces the folder separators in a file name by "_".
		/// </summary>
		/// <param name="fileName">File name</param>
		public static string ReplaceSeparators(string fileName)
		{
			return fileName.Replace('/', '_').Replace('\\', '_');
		}

		/// <summary>
		/// Replaces the tokens of an output file name template: %FILENAME% (the source file name without
		/// extension), %USERNAME%, %ACCOUNTNAME%, %DATE% (yyyy-MM-dd) and %TIME% (HH-mm-ss).
		/// </summary>
		/// <param name="template">File name template</param>
		/// <param name="fileName">Source file name</param>
		/// <param name="userName">Display name of the user</param>
		/// <param name="accountName">Account of the user</param>
		/// <param name="date">Date and time to insert</param>
		public static string ReplaceTemplateTokens(string template, string fileName, string userName, string accountName, DateTime date)
		{
			// %FILENAME% is replaced first, so token text inside the file name or user name is
			// replaced too. A null user or account name removes its token. "%FILENAME%_%TIME%"
			// with "r.pdf" at 14:05:09 gives "r_14-05-09".
			return template.Replace(TOKEN_FILENAME, StripExtension(fileName))
				.Replace(TOKEN_USERNAME, userName)
				.Replace(TOKEN_ACCOUNTNAME, accountName)
				.Replace(TOKEN_DATE, date.ToString("yyyy-MM-dd"))
				.Replace(TOKEN_TIME, date.ToString("HH-mm-ss"));
		}
	}
}
