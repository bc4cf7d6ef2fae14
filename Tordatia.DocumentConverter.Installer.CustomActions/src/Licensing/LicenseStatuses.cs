namespace Tordatia.Licensing.Validator
{
    /// <summary>
    /// Outcome of a licence check.
    /// </summary>
    public enum LicenseStatuses
    {
        /// <summary>Signed with the product's key, for this product, not expired.</summary>
        Valid,
        /// <summary>The licence names another product.</summary>
        InvalidProduct,
        /// <summary>The licence's expiration date has passed.</summary>
        Expired,
        /// <summary>The licence was changed after it was signed, or its signature is damaged.</summary>
        Corrupt,
        /// <summary>The licence is not signed, or the product carries no key to check it with.</summary>
        InvalidSignature,
        /// <summary>The text is not XML.</summary>
        InvalidXML,
        /// <summary>XML, but not a licence (no License element with Product and ExpirationDate).</summary>
        Invalid
    }
}
