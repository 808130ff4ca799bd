// Stand-in for the Ready Player Me avatar service: the avatars that exist, registered by the host or a test.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ReadyPlayerMe.Core;

namespace ReadyPlayerMe.StandIn
{
    /// <summary>
    /// The avatars the service knows: an avatar exists when its id was registered here (by the
    /// host or a test) with its body type and outfit gender. The registry starts empty, so every
    /// load fails until ids are registered. An avatar URL names its id as the last path segment
    /// without extension or query (`https://host/avatars/ID.glb?x=1`); a bare id works too.
    /// </summary>
    public static class AvatarService
    {
        static readonly Dictionary<string, AvatarMetadata> avatars = new Dictionary<string, AvatarMetadata>();
        static readonly object gate = new object();

        public static void Register(string id, BodyType bodyType = BodyType.FullBody, OutfitGender outfitGender = OutfitGender.Masculine)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("An avatar id is needed.", nameof(id));
            lock (gate)
            {
                avatars[id] = new AvatarMetadata { BodyType = bodyType, OutfitGender = outfitGender };
            }
        }

        public static void Unregister(string id)
        {
            lock (gate)
            {
                avatars.Remove(id ?? "");
            }
        }

        public static void Clear()
        {
            lock (gate)
            {
                avatars.Clear();
            }
        }

        public static bool TryGet(string id, out AvatarMetadata metadata)
        {
            lock (gate)
            {
                return avatars.TryGetValue(id ?? "", out metadata);
            }
        }

        /// <summary>The id that a URL (or a bare id) names.</summary>
        public static string IdFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return "";
            string path = Regex.Replace(url, "[?#].*$", "");
            int slash = path.LastIndexOf('/');
            string last = slash >= 0 ? path.Substring(slash + 1) : path;
            int dot = last.LastIndexOf('.');
            return dot > 0 ? last.Substring(0, dot) : last;
        }
    }
}
