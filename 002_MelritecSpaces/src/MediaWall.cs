using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace Melritec.Spaces
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SpacesNetworkIdentity))]
    public class MediaWall : MonoBehaviour
    {
        public enum ContentType
        {
            VIDEO,
            IMAGE
        }

        [System.Serializable]
        public class MediaContent
        {
            public ContentType type;
            [Tooltip("URL or Spaces-MediaID")]
            public string fileURL = "";
            
            public bool IsURL() => fileURL.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || fileURL.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            /// <summary>
            /// An empty fileURL is neither a URL nor a media ID.
            /// </summary>
            public bool IsMediaID() => !string.IsNullOrEmpty(fileURL) && !IsURL();
        }

        public List<MediaContent> mediaContent = new List<MediaContent>();

        [Tooltip("Radius um die MediaWall herum, innerhalb dessen der Nutzer den Content der MediaWall lokal betrachten kann.")]
        [FormerlySerializedAs("activityRadius")]
        public float activationRadius = 6.5f;
    }
}
