using System;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Tordatia.Licensing.Validator
{
    /// <summary>
    /// Checks a licence file against the product assembly. A licence is XML signed as a whole (enveloped
    /// XML signature) with the product's private key:
    /// &lt;License&gt;&lt;Product&gt;assembly name&lt;/Product&gt;&lt;ExpirationDate&gt;yyyy-MM-dd&lt;/ExpirationDate&gt;…&lt;Signature …/&gt;&lt;/License&gt;.
    /// The signature is checked with the RSA public key that the product carries as its strong name.
    /// </summary>
    public class LicenseValidator
    {
        /// <summary>Bytes before the CAPI public key blob in a strong-name public key.</summary>
        private const int STRONG_NAME_HEADER_LENGTH = 12;

        private readonly Assembly product;
        private readonly string licenseXml;

        public LicenseValidator(Assembly product, string licenseXml)
        {
            this.product = product;
            this.licenseXml = licenseXml;
        }

        /// <summary>
        /// Returns the licence's status.
        /// </summary>
        public LicenseResult Validate()
        {
            // The signature covers the exact text. Dropping whitespace would change the signed
            // content and make a genuine licence report Corrupt.
            XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
            try
            {
                doc.LoadXml(licenseXml);
            }
            catch (XmlException)
            {
                return new LicenseResult(LicenseStatuses.InvalidXML);
            }

            XmlElement license = doc.DocumentElement;
            XmlElement productName = license["Product"];
            XmlElement expirationDate = license["ExpirationDate"];
            DateTime expires;
            // Structure, product and expiry are checked before the signature, so an unsigned
            // licence for another product reports InvalidProduct. Month and day must each have two
            // digits.
            if (license.Name != "License" || productName == null || expirationDate == null
                || !DateTime.TryParseExact(expirationDate.InnerText.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expires))
            {
                return new LicenseResult(LicenseStatuses.Invalid);
            }
            if (!String.Equals(productName.InnerText.Trim(), product.GetName().Name, StringComparison.OrdinalIgnoreCase))
            {
                return new LicenseResult(LicenseStatuses.InvalidProduct);
            }
            // expires is midnight, so the licence holds through its expiration day in local time.
            if (expires < DateTime.Today)
            {
                return new LicenseResult(LicenseStatuses.Expired);
            }

            XmlNodeList signatures = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            byte[] publicKey = product.GetName().GetPublicKey();
            // A product without a strong name has no public key, so no licence for it can be
            // valid. Exactly one signature is accepted.
            if (signatures.Count != 1 || publicKey == null || publicKey.Length <= STRONG_NAME_HEADER_LENGTH)
            {
                return new LicenseResult(LicenseStatuses.InvalidSignature);
            }

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // Strips the strong-name header; a 160-byte key gives a 148-byte CSP blob.
                byte[] keyBlob = new byte[publicKey.Length - STRONG_NAME_HEADER_LENGTH];
                Array.Copy(publicKey, STRONG_NAME_HEADER_LENGTH, keyBlob, 0, keyBlob.Length);
                try
                {
                    rsa.ImportCspBlob(keyBlob);
                }
                catch (CryptographicException)
                {
                    return new LicenseResult(LicenseStatuses.InvalidSignature);
                }

                try
                {
                    // The signature is checked against the product's key, not a key in the
                    // signature's own KeyInfo, so a licence re-signed with another key fails.
                    SignedXml signedXml = new SignedXml(doc);
                    signedXml.LoadXml((XmlElement)signatures[0]);
                    // The signature must cover the whole licence, not a part of it
                    bool wholeDocument = signedXml.SignedInfo.References.Count == 1 && ((Reference)signedXml.SignedInfo.References[0]).Uri == "";
                    return new LicenseResult(wholeDocument && signedXml.CheckSignature(rsa) ? LicenseStatuses.Valid : LicenseStatuses.Corrupt);
                }
                catch (CryptographicException)
                {
                    return new LicenseResult(LicenseStatuses.Corrupt);
                }
            }
        }
    }
}
