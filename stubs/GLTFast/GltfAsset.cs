// Stand-in for glTFast's GltfAsset (GLTFast): reads a glTF file with SharpGLTF and builds its node hierarchy as child objects.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using SharpGLTF.Schema2;
using UnityEngine;

namespace GLTFast
{
    /// <summary>
    /// Loads a glTF model (a binary .glb, or a .gltf file on disk with its buffers) from an http(s)
    /// URL, a file:// URL or a path, and builds the default scene's nodes as child objects of
    /// this one, with their names and local transforms (converted to Unity's left-handed axes, as
    /// glTFast does); a node with a mesh gets a MeshRenderer placeholder. Nothing is drawn.
    /// </summary>
    public class GltfAsset : MonoBehaviour
    {
        static readonly HttpClient http = new HttpClient();

        [SerializeField] bool loadOnStartup = true;
        [SerializeField] string url;

        public bool LoadOnStartup
        {
            get => loadOnStartup;
            set => loadOnStartup = value;
        }

        public string Url
        {
            get => url;
            set => url = value;
        }

        async void Start()
        {
            if (loadOnStartup && !string.IsNullOrEmpty(url))
            {
                await Load(url);
            }
        }

        /// <summary>True when the model was read and its objects built; a failure is logged and gives false.</summary>
        public async Task<bool> Load(string gltfUrl)
        {
            ModelRoot model;
            try
            {
                model = await Read(gltfUrl);
            }
            catch (Exception e)
            {
                Debug.LogError("glTF loading failed (" + gltfUrl + "): " + e.Message);
                return false;
            }
            if (this == null) return false;

            Scene scene = model.DefaultScene ?? (model.LogicalScenes.Count > 0 ? model.LogicalScenes[0] : null);
            if (scene == null)
            {
                Debug.LogError("glTF has no scene (" + gltfUrl + ")");
                return false;
            }
            var sceneObject = new GameObject(string.IsNullOrEmpty(scene.Name) ? "Scene" : scene.Name);
            sceneObject.transform.SetParent(transform, false);
            foreach (Node node in scene.VisualChildren)
            {
                BuildNode(node, sceneObject.transform);
            }
            return true;
        }

        static async Task<ModelRoot> Read(string gltfUrl)
        {
            bool remote = gltfUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || gltfUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            if (!remote)
            {
                string path = gltfUrl.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(gltfUrl).LocalPath : gltfUrl;
                return await Task.Run(() => ModelRoot.Load(path));
            }
            byte[] data = await http.GetByteArrayAsync(gltfUrl);
            return await Task.Run(() => ModelRoot.ParseGLB(new ArraySegment<byte>(data)));
        }

        static void BuildNode(Node node, Transform parent)
        {
            var go = new GameObject(string.IsNullOrEmpty(node.Name) ? "Node-" + node.LogicalIndex : node.Name);
            Transform t = go.transform;
            t.SetParent(parent, false);

            var local = node.LocalTransform.GetDecomposed();
            System.Numerics.Vector3 p = local.Translation;
            System.Numerics.Quaternion r = local.Rotation;
            System.Numerics.Vector3 s = local.Scale;
            t.localPosition = new Vector3(-p.X, p.Y, p.Z);
            t.localRotation = new Quaternion(r.X, -r.Y, -r.Z, r.W);
            t.localScale = new Vector3(s.X, s.Y, s.Z);

            if (node.Mesh != null) go.AddComponent<MeshRenderer>();
            foreach (Node child in node.VisualChildren)
            {
                BuildNode(child, t);
            }
        }
    }
}
