// Stand-in for the Unity engine's Resources (UnityEngine): assets loaded by name from the Resources
// folders of the main code, in the stand-in's plain format: a prefab is a scene file (NAME.scene),
// another asset a script of asset and set lines (NAME.asset) that makes it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>The Resources folders searched, in order (the host and tests add the main code's).</summary>
        public static readonly List<string> Folders = new List<string>();

        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        internal static void Clear() => cache.Clear();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string key = path.Replace('\\', '/').Trim('/');
            if (!cache.TryGetValue(key, out Object found) || found == null)
            {
                found = LoadFile(key);
                if (found == null) return null;
                cache[key] = found;
            }
            return Convert(found, systemTypeInstance);
        }



        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();

        /// <summary>Loaded objects of the type, inactive ones and assets (named ones and Resources ones) included.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            IEnumerable<Object> all = Object.FindAll(type, true)
                .Concat(Runtime.Assets.Values.Where(a => a != null && type.IsInstanceOfType(a)))
                .Concat(cache.Values.Where(a => a != null && type.IsInstanceOfType(a)));
            return all.Distinct().ToArray();
        }



        static Object Convert(Object found, Type type)
        {
            if (type.IsInstanceOfType(found)) return found;
            if (found is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            return null;
        }

        static Object LoadFile(string key)
        {
            foreach (string folder in Folders)
            {
                string prefab = Path.Combine(folder, key + ".scene");
                if (File.Exists(prefab)) return Runtime.LoadPrefab(key, prefab, File.ReadAllText(prefab));
                string asset = Path.Combine(folder, key + ".asset");
                if (File.Exists(asset)) return Runtime.LoadAssetScript(Path.GetFileName(key), asset, File.ReadAllText(asset));
            }
            return null;
        }
    }
}
