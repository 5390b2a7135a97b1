using ChromiumConcept.Util;
using System.Collections.Generic;

namespace ChromiumConcept.BusinessLayer.Models
{
    /// <summary>
    /// A preset mapping an expanded video wall layout
    /// </summary>
    public class Preset
    {
        /// <summary>
        /// The definition of an extended wall
        /// </summary>
        public Wall _ExtendedGroup { get; set; } = new Wall();

        /// <summary>
        /// All of the mirrored groups
        /// </summary>
        public List<Wall> _MirrorGroups { get; set; } = new List<Wall>();

        /// <summary>
        /// All of the video walls
        /// </summary>
        public List<Wall> _VideoWalls { get; set; } = new List<Wall>();

        /// <summary>
        /// The presetname
        /// </summary>
        public string _Title { get; set; } = Constants.DEFAULT_PRESET_NAME;

        /// <summary>
        /// The video quality
        /// </summary>
        public double _Quality { get; set; } = Constants.DEFAULT_PRESET_QUALITY;

        /// <summary>
        /// The unique id
        /// </summary>
        public string _Guid { get; set; } = null;

        /// <summary>
        /// Automatically open licensing page on startup
        /// </summary>
        public bool _AutoOpenLicense { get; set; } = false;

    }
}
