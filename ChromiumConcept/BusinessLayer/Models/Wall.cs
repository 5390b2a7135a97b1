using ChromiumConcept.Util;
using System.Collections.Generic;

namespace ChromiumConcept.BusinessLayer.Models
{
    /// <summary>
    /// Decides the functionality of a display. The explicit numbers are part of the saved data,
    /// because Newtonsoft.Json writes enums as their integer values by default, so renumbering or
    /// reordering would change what stored presets load as.
    /// </summary>
    public enum FunctionType
    {
        /// <summary>
        /// An extended monitor
        /// </summary>
        iDisplay = 0,
        /// <summary>
        /// A monitor in a mirror group
        /// </summary>
        mDisplay = 1,
        /// <summary>
        /// A monitor in a video wall
        /// </summary>
        wDisplay = 2
    }

    /// <summary>
    /// A group of monitors acting like a screen wall
    /// </summary>
    public class Wall
    {
        /// <summary>
        /// An unique ID in the collection of groups
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// The amount of monitors in the row direction
        /// </summary>
        public int Rows { get; set; }

        /// <summary>
        /// The amount of monitors in the column direction
        /// </summary>
        public int Columns { get; set; }

        /// <summary>
        /// How many horizontal pixels of the total width
        /// reserved for the corrections (BZL or bride) of a monitor
        /// </summary>
        public int BeselCorrectionW { get; set; }

        /// <summary>
        /// How many vertical pixels of the total height
        /// reserved for the corrections (BZL or bride) of a monitor
        /// </summary>
        public int BeselCorrectionH { get; set; }

        /// <summary>
        /// Holds the monitors inside this wall
        /// </summary>
        public List<Monitor> Monitors { get; set; } = new List<Monitor>();

        /// <summary>
        /// The screen resolution width in pixels
        /// </summary>
        public int ResolutionW { get; set; } = Constants.DEFAULT_WALL_RESOLUTION_W;

        /// <summary>
        /// The screen resolution height in pixels
        /// </summary>
        public int ResolutionH { get; set; } = Constants.DEFAULT_WALL_RESOLUTION_H;

        /// <summary>
        /// The wall width in percentage pixels on entire desktop wall output
        /// </summary>
        public int WallWidth { get; set; }

        /// <summary>
        /// The wall height in percentage pixels on entire desktop wall output
        /// </summary>
        public int WallHeight { get; set; }

        /// <summary>
        /// The ui zoom level of the windows
        /// </summary>
        public double Zoom { get; set; } = Constants.DEFAULT_WALL_ZOOM;

        /// <summary>
        /// True if this group is chained or false if the group is mirrored
        /// </summary>
        public bool IsAligned { get; set; } = false;
    }
}
