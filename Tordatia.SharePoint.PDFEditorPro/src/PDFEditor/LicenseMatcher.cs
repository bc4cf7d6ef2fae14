/*
 * Chooses which license applies to a request authority of the form host or host:port. GetMatches
 * splits the authority and each license's AuthorityOrHost with GetHostAndPort, then scores every
 * matching license with IsMatch. Each match is stored in a slot indexed by its score, and licenses
 * with no host take the last slot as a catch-all. GetBestLicese returns the first filled slot, so
 * lower scores win: an exact host beats a wildcard host, and within each the more specific port
 * wins.
 */
using System;
using System.Collections.Generic;

namespace Tordatia.SharePoint.PDFEditor
{
    public static class LicenseMatcher
    {
        /// <summary>
        /// A request with no port, or with this port, takes the default-port branch in IsMatch.
        /// </summary>
        private static readonly string DefaultPort = "443";
        /// <summary>
        /// Scores run from 0 to 5 and slot 6 holds host-less licenses, so the result array has
        /// seven slots.
        /// </summary>
        private static readonly int MaxWildCardCount = 6;

        public static LicenseStoreEntry GetBestLicese(string authority, List<LicenseStoreEntry> licenses)
        {
            LicenseStoreEntry[] matchingLicenses = GetMatches(authority, licenses);
            if (matchingLicenses == null)
                return null;
            for (int i = 0; i < matchingLicenses.Length; i++)
            {
                if (matchingLicenses[i] != null)
                    return matchingLicenses[i];
            }
            return null;
        }

        public static LicenseStoreEntry[] GetMatches(string authority, List<LicenseStoreEntry> licenses)
        {
            string host, port;
            GetHostAndPort(authority, out host, out port);
            if (string.IsNullOrWhiteSpace(host))
                return null;

            int minPriority;
            // When two licenses get the same score, the later one in the list overwrites the
            // earlier.
            LicenseStoreEntry[] result = new LicenseStoreEntry[MaxWildCardCount + 1];
            string licenseHost, licensePort;
            foreach (LicenseStoreEntry license in licenses)
            {
                GetHostAndPort(license.AuthorityOrHost, out licenseHost, out licensePort);
                // A license whose AuthorityOrHost is blank or starts with a colon has no host and
                // matches any request at the lowest priority.
                if (string.IsNullOrWhiteSpace(licenseHost))
                    result[MaxWildCardCount] = license;
                else if (IsMatch(host, port, licenseHost, licensePort, out minPriority) && minPriority >= 0 && minPriority < result.Length)
                    result[minPriority] = license;
            }
            return result;
        }

        /// <summary>
        /// Example: for request "a.b.com" with no port, license "a.b.com:443" scores 0, "a.b.com"
        /// scores 1, "a.b.com:*" scores 2 and "*.b.com:443" scores 3. For request "a.b.com:8080",
        /// license "a.b.com:8080" scores 0, "a.b.com:*" scores 1 and "a.b.com" scores 2, while
        /// "a.b.com:443" does not match. Exact host comparison ignores case, but the wildcard path
        /// compares labels case-sensitively.
        /// </summary>
        public static bool IsMatch(string host, string port, string licenseHost, string licensePort, out int priority)
        {
            priority = MaxWildCardCount;
            if (string.IsNullOrWhiteSpace(port) || port == DefaultPort)
            {
                //host
                if (string.Equals(host, licenseHost, StringComparison.OrdinalIgnoreCase))
                {
                    
                    if (licensePort == DefaultPort)
                    {
                        priority = 0;
                        return true;
                    }

                    if (string.IsNullOrWhiteSpace(licensePort))
                    {
                        priority = 1;
                        return true;
                    }

                    if (licensePort == "*")
                    {
                        priority = 2;
                        return true;
                    }
                }
                else if (IsWildcardMatch(host, licenseHost))
                {
                    if (licensePort == DefaultPort)
                    {
                        priority = 3;
                        return true;
                    }

                    if (string.IsNullOrWhiteSpace(licensePort))
                    {
                        priority = 4;
                        return true;
                    }

                    if (licensePort == "*")
                    {
                        priority = 5;
                        return true;
                    }
                }
            }
            else
            {
                //host:port
                if (string.Equals(host, licenseHost, StringComparison.OrdinalIgnoreCase))
                {
                    if (port == licensePort)
                    {
                        priority = 0;
                        return true;
                    }
                    else if (licensePort == "*")
                    {
                        priority = 1;
                        return true;
                    }
                    else if (string.IsNullOrWhiteSpace(licensePort))
                    {
                        priority = 2;
                        return true;
                    }
                }
                else if (IsWildcardMatch(host, licenseHost))
                {
                    if (port == licensePort)
                    {
                        priority = 3;
                        return true;
                    }
                    else if (licensePort == "*")
                    {
                        priority = 4;
                        return true;
                    }
                    else if (string.IsNullOrWhiteSpace(licensePort))
                    {
                        priority = 5;
                        return true;
                    }
                }
            }


            return false;
        }

        /// <summary>
        /// Both names are split on dots and must have the same number of labels. Each license label
        /// must equal the request label or be "*", so "*.b.com" matches "a.b.com" but not
        /// "x.a.b.com" or "b.com".
        /// </summary>
        private static bool IsWildcardMatch(string authority, string licenseAuthority)
        {
            if (string.IsNullOrWhiteSpace(authority)
                || string.IsNullOrWhiteSpace(licenseAuthority))
                return false;

            string[] authorityParts = authority.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            string[] licenseAuthorityParts = licenseAuthority.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (authorityParts.Length == 0
                || authorityParts.Length != licenseAuthorityParts.Length)
                return false;

            for (int i = 0; i < authorityParts.Length; i++)
            {
                if (authorityParts[i] != licenseAuthorityParts[i] && !string.Equals(licenseAuthorityParts[i], "*"))
                    return false;
            }
            return true;

        }

        /// <summary>
        /// Splits on every colon and keeps only the first two pieces. For example, "host:8080"
        /// gives "host" and "8080", "host:" gives an empty port, and a null or blank authority
        /// gives two empty strings.
        /// </summary>
        public static void GetHostAndPort(string authority, out string host, out string port)
        {
            host = string.Empty;
            port = string.Empty;
            if (!string.IsNullOrWhiteSpace(authority))
            {
                if (authority.Contains(":"))
                {
                    string[] parts = authority.Split(new char[] { ':' }, StringSplitOptions.None);
                    if (parts.Length > 0)
                        host = parts[0];
                    if (parts.Length > 1)
                        port = parts[1];

                }
                else
                    host = authority;

            }
        }

    }
}
