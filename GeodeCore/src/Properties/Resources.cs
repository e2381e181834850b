namespace Geode.Core.Properties
{
    /// <summary>
    /// The core's user-facing text, from Resources.resx.
    /// </summary>
    public class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        public static global::System.Resources.ResourceManager ResourceManager =>
            resourceMan ?? (resourceMan = new global::System.Resources.ResourceManager("Geode.Core.Properties.Resources", typeof(Resources).Assembly));

        public static global::System.Globalization.CultureInfo Culture { get; set; }

        public static string BluetoothAuthenticated => ResourceManager.GetString("BluetoothAuthenticated", Culture);

        public static string EncountedAnUnknownErrorFormat => ResourceManager.GetString("EncountedAnUnknownErrorFormat", Culture);

        public static string Unknown => ResourceManager.GetString("Unknown", Culture);
    }
}
