namespace ChromiumConcept.BusinessLayer.Models.Enumerations
{
    /// <summary>
    /// The status of the license
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// Trial mode
        /// </summary>
        Trial = 1,

        /// <summary>
        /// Activated
        /// </summary>
        Activated = 2,

        /// <summary>
        /// Expired
        /// </summary>
        Expired = 3
    }
}
