/*
 * Keeps the farm's license list as one XML string in the SPFarm property bag and edits it in
 * memory. Each constructor loads that string into a LicenseStore, or starts an empty store if the
 * property is absent or not a string. Add, update and delete change the in-memory Entries and then
 * call Update, which reserializes the whole store and saves the farm, so every change rewrites the
 * full list. Lookups walk Entries in order and return the first match or null.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;


namespace Tordatia.SharePoint.PDFEditor
{
	public class LicenseStoreManager
	{
		#region LicenseStore Property

		/// <summary>
		/// Property bag key under which the serialized store is saved and read.
		/// </summary>
		protected const string LICENSE_STORE_NAME = "Tordatia.PDFEditor.Licensing.Configuration.LicenseStore";
		private LicenseStore _licenseStore;
		public LicenseStore LicenseStore
		{
			get { return _licenseStore; }
			set { _licenseStore = value; }
		}

		#endregion

		#region Class Constructors
		private SPFarm _farm;

		public LicenseStoreManager()
		{
			// Takes the farm from SPContext.Current, which exists only within a SharePoint
			// request.
			_farm = SPContext.Current.Site.WebApplication.Farm;

			DeserialiseData();
		}

		public LicenseStoreManager(SPFarm farm)
		{
			this._farm = farm;

			DeserialiseData();
		}


		public static LicenseStoreManager GetInstance()
		{
			return new LicenseStoreManager();
		}

		public static LicenseStoreManager GetInstance(SPFarm farm)
		{
			// A null farm falls back to the farm of the current context.
			if (farm == null)
			{
				farm = SPContext.Current.Site.WebApplication.Farm;
			}

			return new LicenseStoreManager(farm);
		}
		#endregion

		#region AddLicense Method
		/// <summary>
		/// No check for an existing ID, so a duplicate is stored as given and FindLicense returns
		/// the earlier one.
		/// </summary>
		public LicenseStoreEntry AddLicense(LicenseStoreEntry lse)
		{
			this.LicenseStore.Entries.Add(lse);

			Update();
			return lse;
		}
		#endregion

		#region UpdateLicense Method

		/// <summary>
		/// Matches by ID only and copies AdminRemarks and License; the stored AuthorityOrHost is
		/// kept. Throws ArgumentException when no entry has that ID.
		/// </summary>
		public LicenseStoreEntry UpdateLicense(LicenseStoreEntry lse)
		{
			LicenseStoreEntry licenseStoreEntry = FindLicense(lse);

			if (licenseStoreEntry != null) {
				licenseStoreEntry.AdminRemarks = lse.AdminRemarks;
				licenseStoreEntry.License = lse.License;
					
				Update();
			}
			else
			{
				throw new ArgumentException("Cannot find the specified license inside the license store.");
			}

			return licenseStoreEntry;
		}
		#endregion

		#region DeleteLicense Method
		public void DeleteLicense(LicenseStoreEntry lse)
		{
			this.DeleteLicense(lse.ID);
		}
		#endregion

		#region DeleteLicense Method
		public void DeleteLicense(Guid id)
		{
			LicenseStoreEntry lse = FindLicense(id);

			if (lse != null)
			{
				this.LicenseStore.Entries.Remove( lse);
				Update();
			}
			else
			{
				throw new ArgumentException("Cannot find the specified license inside the license store.");
			}
		}
		#endregion

		#region FindLicense Method
		public LicenseStoreEntry FindLicense(LicenseStoreEntry lse)
		{
			return this.FindLicense(lse.ID);
		}

		public LicenseStoreEntry FindLicenseWithAuthorityOrHost(string authorityOrHost)
		{
			LicenseStoreEntry ret = null;

			foreach (LicenseStoreEntry lse in LicenseStore.Entries)
			{
				// Ordinal, case-sensitive comparison; the first matching entry wins.
				if (String.Equals(lse.AuthorityOrHost, authorityOrHost))
				{
					ret = lse;
					break;
				}
			}

			return ret;
		}

		public LicenseStoreEntry GetBestLicenseForAuthority(string authority)
		{
			// Passes the authority and all entries to LicenseMatcher to choose from.
			return LicenseMatcher.GetBestLicese(authority, LicenseStore.Entries);
		}

		public LicenseStoreEntry FindLicense(Guid id)
		{
			LicenseStoreEntry ret = null;

			foreach (LicenseStoreEntry lse in LicenseStore.Entries)
			{
				if (lse.ID == id)
				{
					ret = lse;
					break;
				}
			}

			return ret;
		}
		#endregion

		#region DeserialiseData Method
		protected void DeserialiseData()
		{
			Object v = _farm.Properties[LICENSE_STORE_NAME];

			// A missing key reads as null, which also fails this test and yields an empty store.
			if (!(v is string))
			{
				LicenseStore = new LicenseStore();
				return;
			}

			string sData = v as string;

			XmlSerializer xs = new XmlSerializer(typeof(LicenseStore));

			StringReader stringReader = new StringReader(sData);

			XmlTextReader xmlReader = new XmlTextReader(stringReader);
			// DTD processing is prohibited and no resolver is set, so the stored XML cannot pull
			// in DTDs or external entities.
			xmlReader.DtdProcessing = DtdProcessing.Prohibit;
			xmlReader.XmlResolver = null;

			this.LicenseStore = (LicenseStore)xs.Deserialize(xmlReader);
		}
		#endregion

		#region Update Method

		public void Update()
		{
			// Uses the store's runtime type, and the new string overwrites any previous value
			// under the same key.
			XmlSerializer x = new XmlSerializer(this.LicenseStore.GetType());

			StringWriter res = new StringWriter();

			x.Serialize(res, this.LicenseStore);

			string licenseStoreString = res.ToString();

			_farm.Properties[LICENSE_STORE_NAME] = licenseStoreString;
			_farm.Update();
		}
		#endregion

		#region Delete Method
		/// <summary>
		/// Works on the farm from SPContext.Current rather than the farm given at construction, and
		/// leaves the in-memory LicenseStore unchanged.
		/// </summary>
		public void Delete()
		{
			SPPersistedObject obj = SPContext.Current.Site.WebApplication.Farm;

			obj.Properties.Remove(LICENSE_STORE_NAME);
			obj.Update();
		}
		#endregion
	}
}
