using System;

[Serializable]
public class MediaItem
{
  public string imageID;
  public string url;

  public MediaItem(string imageID = "", string url = "")
  {
    this.imageID = imageID;
    this.url = url;
  }

  // Method to validate and get the corrected URL
  public string GetValidatedUrl()
  {
    if (string.IsNullOrEmpty(url))
    {
      // Null or empty URLs are returned unchanged.
      return url;
    }

    // Clean the raw url
    string input = url.Replace("\n", "").Replace("\r", "").Trim();

    // Check if URL already has a protocol (case-insensitive)
    if (input.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
        input.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        input.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
    {
      return input;
    }

    // Add https:// if it doesn't have a protocol
    return "https://" + input;
  }
}
