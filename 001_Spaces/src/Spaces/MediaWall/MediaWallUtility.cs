using System.Text.RegularExpressions;

namespace Spaces.MediaWall
{
    /// <summary>
    /// Rewrites Google Drive share links into direct download links that the video and image
    /// loaders can fetch.
    /// </summary>
    public static class MediaWallUtility
    {
        // Main pattern to capture the ID from Google Drive shareable link
        private const string driveID_PATTERN = @"/file/d/([a-zA-Z0-9_-]+)";

        // Alternate pattern with positive lookbehind
        private const string alterDriveID_PATTERN = @"(?<=/file/d/)([a-zA-Z0-9_-]+)";
        private const string gDriveDirectDownload = "https://drive.google.com/uc?export=download&id=";

        /// <summary>
        /// Null or empty input is returned unchanged. A URL without the Drive path is also returned
        /// as is.
        /// </summary>
        public static string ConvertURLToDirectDownloadLink(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;

            // Match to capture the ID portion of the URL
            Match match = Regex.Match(url, driveID_PATTERN);
            // Only the ID characters after the path are kept, so any query string or trailing path
            // is dropped.
            if (match.Success)
            {
                // Return direct download link by combining the captured ID with the base URL
                return gDriveDirectDownload + match.Groups[1].Value;
            }

            // Return the original URL if no match is found, ensuring a fallback
            return url;
        }
    }    
}
