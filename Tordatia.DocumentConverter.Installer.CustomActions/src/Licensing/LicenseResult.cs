namespace Tordatia.Licensing.Validator
{
    /// <summary>
    /// Result of LicenseValidator.Validate.
    /// </summary>
    public class LicenseResult
    {
        /// <summary>
        /// Internal, so only this assembly creates results; the state does not change after
        /// construction.
        /// </summary>
        internal LicenseResult(LicenseStatuses licenseState)
        {
            LicenseState = licenseState;
        }

        /// <summary>
        /// The licence's status.
        /// </summary>
        public LicenseStatuses LicenseState { get; private set; }
    }
}
