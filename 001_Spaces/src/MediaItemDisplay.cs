/*
 * Serializable pair of a display name and URL, both defaulting to empty strings.
 */
using System;
using UnityEngine;

[Serializable]
public class MediaItemDisplay
{
  public string displayName;
  public string url;
  public MediaItemDisplay(string displayName = "", string url = "")
  {
    this.displayName = displayName;
    this.url = url;
  }
}
