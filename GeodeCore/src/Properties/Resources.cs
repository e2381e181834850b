/*
 * Exposes the core's user-facing strings as static properties, each looked up by its own name
 * through one shared ResourceManager on every read, so a change to Culture takes effect on the
 * next read.
 */
namespace Geode.Core.Properties
{
    /// <summary>
    /// The core's user-facing text, from Resources.resx.
    /// </summary>
    public class Resources
    {
        /// <summary>
        /// Holds the manager once it is made; null until ResourceManager is first read.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Made on first read from the resources named Geode.Core.Properties.Resources in this
        /// class's assembly, then reused; that name must match the embedded resource's, or the
        /// lookups cannot find it.
        /// </summary>
        public static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ?? (resourceMan = new global::System.Resources.ResourceManager("Geode.Core.Properties.Resources", typeof(Resources).Assembly));

        /// <summary>
        /// Null by default, in which case each lookup uses the current thread's UI culture.
        /// </summary>
        public static global::System.Globalization.CultureInfo Culture { get; set; }

        public static string BluetoothAuthenticated => ResourceManager.GetString("BluetoothAuthenticated", Culture);

        public static string EncountedAnUnknownErrorFormat => ResourceManager.GetString("EncountedAnUnknownErrorFormat", Culture);

        public static string Unknown => ResourceManager.GetString("Unknown", Culture);

        public static string AddWaypoint => ResourceManager.GetString("AddWaypoint", Culture);

        public static string Cancel => ResourceManager.GetString("Cancel", Culture);

        public static string Delete => ResourceManager.GetString("Delete", Culture);

        public static string DeletePlaceholderWaypoints => ResourceManager.GetString("DeletePlaceholderWaypoints", Culture);

        public static string DeleteSelectedWaypoints => ResourceManager.GetString("DeleteSelectedWaypoints", Culture);

        public static string Export => ResourceManager.GetString("Export", Culture);

        public static string ExportComplete => ResourceManager.GetString("ExportComplete", Culture);

        public static string ExportedPlaceholderWaypoints => ResourceManager.GetString("ExportedPlaceholderWaypoints", Culture);

        public static string ExportWaypointsTitle => ResourceManager.GetString("ExportWaypointsTitle", Culture);

        public static string Name => ResourceManager.GetString("Name", Culture);

        public static string SelectAll => ResourceManager.GetString("SelectAll", Culture);
    }
}
