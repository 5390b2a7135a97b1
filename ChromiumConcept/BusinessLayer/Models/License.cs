/*
 * Holds the customer details of CustomerProperties under other names (OrganizationName, Telephone,
 * NumberOfDisplays), without MAC addresses or expiry; its LicenseType is a different type from
 * Constants.LicenseTypes.
 */
namespace ChromiumConcept.BusinessLayer.Models
{
    /// <summary>
    /// The licence data exchanged with the page
    /// </summary>
    public class License
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string OrganizationName { get; set; }
        public string Email { get; set; }
        public string Telephone { get; set; }
        public int NumberOfDisplays { get; set; }
        public LicenseType LicenseType { get; set; }
        public string Version { get; set; }
        public string AmazonOrderId { get; set; }
    }
}
