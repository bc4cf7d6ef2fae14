/*
 * Mutable record for one stored license: an ID, authority or host, license text and admin remarks.
 */
using System;

namespace Tordatia.SharePoint.PDFEditor
{
	public class LicenseStoreEntry
	{
		public LicenseStoreEntry()
		{
		}

		/// <summary>
		/// Stays Guid.Empty until assigned; LicenseStoreManager finds, updates and deletes entries
		/// by this value.
		/// </summary>
		protected Guid _id = default(Guid);

		public Guid ID
		{
			get { return _id; }
			set { _id = value; }
		}

		protected string _authorityOrHost;
		protected string _adminRemarks;
		protected string _license;

		public string AdminRemarks
		{
			get { return _adminRemarks; }
			set { _adminRemarks = value; }
		}
		public string AuthorityOrHost
		{
			get { return _authorityOrHost; }
			set { _authorityOrHost = value; }
		}
		public string License
		{
			get { return _license; }
			set { _license = value; }
		}
	}
}
