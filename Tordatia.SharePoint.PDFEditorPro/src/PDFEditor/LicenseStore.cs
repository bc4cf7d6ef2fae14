/*
 * Plain holder for the license entries and a store version. StoreVersion starts at 1 and Entries
 * starts as an empty list, and both have public setters.
 */
using System.Collections.Generic;

namespace Tordatia.SharePoint.PDFEditor
{
    public class LicenseStore
    {
        protected float _storeVersion = 1f;
        protected List<LicenseStoreEntry> _entries = new List<LicenseStoreEntry>();

        public LicenseStore()
        {
        }

        public float StoreVersion
        {
            get { return _storeVersion; }
            set { _storeVersion = value; }
        }

        public List<LicenseStoreEntry> Entries
        {
            get { return _entries; }
            set { _entries = value; }
        }
    }
}
