namespace Spaces.Common
{
    /// <summary>
    /// App-wide settings that several parts read.
    /// </summary>
    public static class SpacesConfig
    {
        /// <summary>
        /// True while the app runs without the network.
        /// </summary>
        public static bool OfflineMode { get; set; }
    }
}
