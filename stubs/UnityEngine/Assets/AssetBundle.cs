// Stand-in for the Unity engine's asset bundles and their cache (UnityEngine): a bundle is a
// scene file (the stand-in's bundle format) whose scene becomes loadable by name while it is loaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public struct Hash128 : IEquatable<Hash128>
    {
        readonly string text;

        Hash128(string text) { this.text = text; }

        public bool isValid => !string.IsNullOrEmpty(text) && text.Trim('0').Length > 0;

        public static Hash128 Parse(string hashString) => new Hash128((hashString ?? "").Trim().ToLowerInvariant());
        public static Hash128 Compute(string data)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            return new Hash128(BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(data ?? ""))).Replace("-", "").ToLowerInvariant());
        }

        public override string ToString() => string.IsNullOrEmpty(text) ? "00000000000000000000000000000000" : text;
        public bool Equals(Hash128 other) => ToString() == other.ToString();
        public override bool Equals(object obj) => obj is Hash128 h && Equals(h);
        public override int GetHashCode() => ToString().GetHashCode();
        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);
    }

    public struct CachedAssetBundle
    {
        public string name { get; set; }
        public Hash128 hash { get; set; }

        public CachedAssetBundle(string name, Hash128 hash)
        {
            this.name = name;
            this.hash = hash;
        }
    }

    /// <summary>The bundle cache: remembers which bundle versions were downloaded in this run.</summary>
    public static class Caching
    {
        static readonly Dictionary<string, byte[]> cached = new Dictionary<string, byte[]>();

        internal static void MarkCached(string name, Hash128 hash, byte[] body) => cached[name + "#" + hash] = body;

        /// <summary>The cached bytes of that bundle version, or null.</summary>
        internal static byte[] Cached(string name, Hash128 hash) => name != null && cached.TryGetValue(name + "#" + hash, out byte[] body) ? body : null;

        public static bool IsVersionCached(string url, Hash128 hash)
        {
            string name = url == null ? "" : url.TrimEnd('/').Split('/')[^1];
            return cached.ContainsKey(name + "#" + hash) || cached.ContainsKey(url + "#" + hash);
        }

        public static bool IsVersionCached(CachedAssetBundle cachedBundle) => IsVersionCached(cachedBundle.name, cachedBundle.hash);

        public static bool ClearCache()
        {
            cached.Clear();
            return true;
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    /// <summary>
    /// A bundle: the text of a scene file. Its scene is named after the bundle, or after a first
    /// line "# scene NAME"; while the bundle is loaded, SceneManager loads that scene by name.
    /// </summary>
    public class AssetBundle : Object
    {
        static readonly Dictionary<string, AssetBundle> loaded = new Dictionary<string, AssetBundle>();

        string sceneName;

        public bool isStreamedSceneAssetBundle => sceneName != null;

        public string[] GetAllScenePaths() => sceneName == null ? new string[0] : new[] { "Assets/Scenes/" + sceneName + ".unity" };

        internal static AssetBundle FromBytes(string bundleName, byte[] bytes)
        {
            if (bytes == null) return null;
            string text = Encoding.UTF8.GetString(bytes);
            if (text.IndexOf('\0') >= 0)
            {
                Debug.LogError("The AssetBundle '" + bundleName + "' can't be loaded: it is not in the stand-in's bundle format (a scene file).");
                return null;
            }
            string scene = bundleName;
            string first = text.TrimStart().Split('\n')[0].Trim();
            if (first.StartsWith("# scene ")) scene = first.Substring("# scene ".Length).Trim();
            if (loaded.ContainsKey(bundleName))
            {
                Debug.LogError("The AssetBundle '" + bundleName + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            var bundle = new AssetBundle { name = bundleName, sceneName = scene };
            loaded[bundleName] = bundle;
            Runtime.SceneSources[scene] = text;
            return bundle;
        }

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            return FromBytes(Path.GetFileName(path), File.ReadAllBytes(path));
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest();
            request.advance = o =>
            {
                request.assetBundle = LoadFromFile(path);
                return true;
            };
            Runtime.AddOperation(request);
            return request;
        }

        internal static void UnloadAll() => loaded.Clear();

        /// <summary>Unloads the bundle: its scene can no longer be loaded (loaded scenes stay).</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (loaded.TryGetValue(name, out AssetBundle b) && b == this) loaded.Remove(name);
            if (sceneName != null) Runtime.SceneSources.Remove(sceneName);
        }
    }
}
