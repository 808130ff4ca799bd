/*
 * Maps a media type to one of five sprites assigned in the inspector, with the _3D sprite as the
 * fallback.
 */
using System;
using Melritec.Spaces;
using UnityEngine;

[Serializable]
public class MediaThumbnailManager
{
    public Sprite _3D;
    public Sprite PNG;
    public Sprite JPG;
    public Sprite GLB;
    public Sprite PDF;

    public Sprite GetThumbnail(MediaController.MediaType type)
    {
        switch (type)
        {
            case MediaController.MediaType.other: return _3D;
            case MediaController.MediaType.glb: return GLB;
            case MediaController.MediaType.png: return PNG;
            case MediaController.MediaType.jpg: return JPG;
            case MediaController.MediaType.pdf: return PDF;
            // Any value not listed above gets the same _3D sprite as other.
            default: return _3D;
        }
    }
}
