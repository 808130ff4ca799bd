using System;
using Melritec.Spaces;
using TMPro;
using UnityEngine;

/// <summary>
/// Additional properties for built-in media import. Can be added to the GameObject of the built-in media item
/// as a component.
/// </summary>
[Serializable]
public class BuiltInMediaProperties : MonoBehaviour
{
    [TextArea] public string Description;

    public Texture2D Thumbnail;
}
