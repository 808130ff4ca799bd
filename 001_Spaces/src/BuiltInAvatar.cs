using System;
using UnityEngine;

/// <summary>
/// An avatar that comes with the app; the thumbnail's name is its avatar id.
/// </summary>
[Serializable]
public class BuiltInAvatar
{
    public Sprite thumbnail;
}
