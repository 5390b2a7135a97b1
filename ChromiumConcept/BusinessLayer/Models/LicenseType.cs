namespace ChromiumConcept.BusinessLayer.Models
{
    /// <summary>
    /// The type of a license
    /// </summary>
    public enum LicenseType
    {
        /// <summary>
        /// Permanent license
        /// </summary>
        Permanent = 1,

        /// <summary>
        /// Yearly license
        /// </summary>
        Yearly = 2
    }
}
