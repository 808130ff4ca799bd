using System;
using System.Collections.Generic;
using UnityEngine;

namespace Spaces.Emote
{
    /// <summary>
    /// The emotes of one language: each with its name, picture and sound.
    /// </summary>
    [CreateAssetMenu(menuName = "Spaces/Emotes Container")]
    public class EmotesContainer : ScriptableObject
    {
        [Serializable]
        public class EmoteData
        {
            public string name;
            public Sprite image;
            public AudioClip sound;
        }

        public string languageCode;
        public List<EmoteData> emotes = new List<EmoteData>();
    }
}
