using ChromiumConcept.Util;
using System;
namespace ChromiumConcept.BusinessLayer.Models
{
    /// <summary>
    /// A single monitor
    /// </summary>
    public class Monitor
    {
        //
        // A copy of Screen class because
        // it can't be serialized as it does
        // not have a parameterless constructor
        //

        /// <summary>
        /// A unique identifier for this monitor
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// A textual description of what this monitor is
        /// </summary>
        public string DisplayText { get; set; }

        /// <summary>
        /// If true, this monitor will rotate the display
        /// </summary>
        public bool IsRotated { get; set; } = false;

        /// <summary>
        /// If linked with a group, contains the Group ID, otherwise null
        /// </summary>
        public int? GroupId { get; set; }

        /// <summary>
        /// The screen resolution width in pixels
        /// </summary>
        public double Width { get; set; } = Constants.DEFAULT_WALL_RESOLUTION_W;

        /// <summary>
        /// The screen resolution height in pixels
        /// </summary>
        public double Height { get; set; } = Constants.DEFAULT_WALL_RESOLUTION_H;

        /// <summary>
        /// The screen name, eg Generic USB Monitor, useful when restarting
        /// </summary>
        public string ScreenName { get; set; }

        /// <summary>
        /// The unique mapping value of the monitor
        /// </summary>
        public string IdMappingValue { get; set; }

        /// <summary>
        /// The row number of the monitor
        /// </summary>
        public int? Row { get; set; }

        /// <summary>
        /// The column number of the monitor
        /// </summary>
        public int? Column { get; set; }

        /// <summary>
        /// The angle in degrees of rotation
        /// </summary>
        public double Angle { get; set; } = Constants.DEFAULT_MONITOR_ANGLE;

        /// <summary>
        /// The top position on the wall in a percentage
        /// </summary>
        public double TopPosition { get; set; } = Constants.DEFAULT_MONITOR_TOP;

        /// <summary>
        /// The left position on the wall in a perentage
        /// </summary>
        public double LeftPosition { get; set; } = Constants.DEFAULT_MONITOR_LEFT;

        /// <summary>
        /// A preset type determinig the functionality of the monitor
        /// </summary>
        public FunctionType FunctionType { get; set; } = Constants.DEFAULT_MONITOR_TYPE;

        /// <summary>
        /// One shared instance, so monitors created in quick succession draw from a single sequence
        /// instead of each new Random starting from the same time-based seed.
        /// </summary>
        private static readonly Random _random = new Random();

        /// <summary>
        /// The optional argument allows a call with no arguments, which serializers can use. A
        /// deserialized Id then overwrites the generated one.
        /// </summary>
        public Monitor(string Id = null)
        {
            // A passed Id is kept as given, even an empty string. Otherwise a non-negative int is
            // drawn as text, so two monitors are very unlikely to share it.
            this.Id = Id ?? _random.Next().ToString();
        }
    }
}
