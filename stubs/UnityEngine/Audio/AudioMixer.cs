// Stand-in for the Unity engine's audio mixer (UnityEngine.Audio): groups found by path and
// exposed parameters that keep the values set; nothing is mixed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Audio
{
    /// <summary>A mixer: its groups are named by the host or a test (groupNames, "Master" first); parameters hold their values.</summary>
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
        readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();

        /// <summary>The group paths, as "Master", "Master/Voice".</summary>
        public List<string> groupNames = new List<string> { "Master" };

        public bool SetFloat(string name, float value)
        {
            parameters[name] = value;
            return true;
        }

        public bool GetFloat(string name, out float value) => parameters.TryGetValue(name, out value);

        /// <summary>The groups whose path contains the sub-path (all for an empty one), as Unity matches them.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            foreach (string path in groupNames)
            {
                if (!groups.Any(g => g.path == path)) groups.Add(new AudioMixerGroup { name = path.Split('/').Last(), path = path, audioMixer = this });
            }
            return groups.Where(g => groupNames.Contains(g.path) && (string.IsNullOrEmpty(subPath) || g.path.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
        }
    }

    public class AudioMixerGroup : Object
    {
        internal string path;
        AudioMixer mixer;

        /// <summary>The mixer of the group; a placeholder group (as a scene fills one) gets a blank mixer of its own.</summary>
        public AudioMixer audioMixer { get => mixer ??= new AudioMixer { name = name + " Mixer" }; internal set => mixer = value; }
    }
}
