using ChromiumConcept.BusinessLayer.Models;

namespace ChromiumConcept.Util
{
    /// <summary>
    /// Default values of the preset models and the licence types
    /// </summary>
    public static class Constants
    {
        public const string DEFAULT_PRESET_NAME = "Default";

        /// <summary>
        /// The same default quality RegistryManager uses when the driver holds none
        /// </summary>
        public const double DEFAULT_PRESET_QUALITY = 90;

        public const int DEFAULT_WALL_RESOLUTION_W = 1920;
        public const int DEFAULT_WALL_RESOLUTION_H = 1080;
        public const double DEFAULT_WALL_ZOOM = 1;

        public const double DEFAULT_MONITOR_ANGLE = 0;
        public const double DEFAULT_MONITOR_TOP = 0;
        public const double DEFAULT_MONITOR_LEFT = 0;
        public const FunctionType DEFAULT_MONITOR_TYPE = FunctionType.iDisplay;

        /// <summary>
        /// The licence types kept in CustomerProperties
        /// </summary>
        public enum LicenseTypes
        {
            Permanent,
            Yearly
        }
    }
}
