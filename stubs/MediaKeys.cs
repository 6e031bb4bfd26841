// Stand-in for the host program's API (Cyrofen.Utilities): not the host's code, only what this plug-in calls.
using System.Collections;

namespace Cyrofen.Utilities
{
    /// <summary>
    /// The media keys of the installation: key names mapped to folders. The host fills the map.
    /// </summary>
    public static class MediaKeys
    {
        /// <summary>
        /// Map of media key names to folders; a missing key reads as null.
        /// </summary>
        public static Hashtable KeyMap { get; } = new Hashtable();
    }
}
