using System;
using System.Collections.Generic;
using Tordatia.SharePoint.Configuration;

namespace Tordatia.SharePoint.PDFEditor
{
	/// <summary>
	/// Class for accessing field names that should be skipped while updagint
	/// MetaData fields in a PDF.
	/// </summary>
	public class SkipMetaDataFieldNames
	{
		/// <summary>
		/// Entries are stored lowercase, and Contains lowercases its argument, so lookups ignore
		/// case.
		/// </summary>
		private List<string> _nameList;

		/// <summary>
		/// Default constructor, to instantiate names list
		/// </summary>

		public SkipMetaDataFieldNames()
		{
			_nameList = new List<string>();

			// These three are always present whatever is configured, so IsEmpty never returns
			// true.
			_nameList.Add("id");
			_nameList.Add("content type");
			_nameList.Add("content type id");

			string skipFieldNamesList = STSAdmProperty.GetProperty(ConfigPropertyKeys.SKIP_METADATA_FIELDS_KEY);

			if (!string.IsNullOrEmpty(skipFieldNamesList))
			{
				char[] separators = new char[] { '\r', '\n', ';', ',' };
				// Names may be separated by line breaks, ';' or ','. Each is trimmed and
				// lowercased: "Title; Author\r\n" adds "title" and "author".
				string[] splitNames = skipFieldNamesList.Split(separators, StringSplitOptions.RemoveEmptyEntries);
				foreach (string name in splitNames)
				{
					if ((name != null) && (!string.IsNullOrEmpty(name.Trim())))
					{
						_nameList.Add(name.Trim().ToLower());
					}
				}

				// Added only when a skip list is configured; the count test always holds here
				// because of the three defaults.
				if ( (_nameList.Count > 0) && (! _nameList.Contains(Constants.TORDATIA_PDFEDITOR_STS.ToLower()))) {
					_nameList.Add(Constants.TORDATIA_PDFEDITOR_STS.ToLower());
				}
			}
		}

		# region Properties

		/// <summary>
		/// Returns true if the list of field names is empty
		/// </summary>
		internal bool IsEmpty()
		{
			return _nameList.Count == 0;
		}
		#endregion

		# region Accessor Functions

		/// <summary>
		/// Perofrms a search on the name lsit and returns true/false
		/// </summary>
		/// <param name="fieldName"> name to check in the list</param>
		/// <returns> true/false </returns>
		public bool Contains(string fieldName)
		{
			return _nameList.Contains(fieldName.ToLower());
		}

		#endregion Accessor Functions

	}


}
