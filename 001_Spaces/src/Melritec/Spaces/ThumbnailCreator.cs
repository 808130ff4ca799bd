using System.Collections;
using System.IO;
using Cysharp.Threading.Tasks;
using GLTFast;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Makes the preview image of an uploaded GLB model: loads the model in front of its own
    /// camera, renders it into TextureResult (thumbnailSize square) and has the MediaController
    /// upload that as the media object's thumbnail.
    /// </summary>
    public class ThumbnailCreator : MonoBehaviour
    {
        [SerializeField]
        private Camera thumbnailCamera;

        [SerializeField]
        private Transform modelAnchor;

        [SerializeField]
        private int thumbnailSize = 256;

        public Texture2D TextureResult { get; private set; }

        public async UniTask CreateNewThumbnail(string id, byte[] glb, string name)
        {
            // The glTF loader reads from a path or URL, so the uploaded bytes go through a file.
            string path = Path.Combine(Application.temporaryCachePath, id + ".glb");
            File.WriteAllBytes(path, glb);

            GameObject model = new GameObject(name);
            model.transform.SetParent(modelAnchor, false);
            GltfAsset gltfAsset = model.AddComponent<GltfAsset>();
            gltfAsset.LoadOnStartup = false;

            bool success = await gltfAsset.Load(path);
            File.Delete(path);

            if (!success)
            {
                Debug.LogError("Could not load model for thumbnail: " + name, this);
                Destroy(model);
                return;
            }

            TextureResult = RenderThumbnail();
            Destroy(model);

            bool uploaded = false;
            StartCoroutine(UploadRoutine(id, () => uploaded = true));
            await UniTask.WaitUntil(() => uploaded);
        }

        private Texture2D RenderThumbnail()
        {
            RenderTexture renderTexture = new RenderTexture(thumbnailSize, thumbnailSize, 24);
            thumbnailCamera.targetTexture = renderTexture;
            thumbnailCamera.Render();

            RenderTexture.active = renderTexture;
            Texture2D texture = new Texture2D(thumbnailSize, thumbnailSize, TextureFormat.RGBA32, false);
            texture.ReadPixels(new Rect(0, 0, thumbnailSize, thumbnailSize), 0, 0);
            texture.Apply();

            RenderTexture.active = null;
            thumbnailCamera.targetTexture = null;
            renderTexture.Release();
            Destroy(renderTexture);

            return texture;
        }

        private IEnumerator UploadRoutine(string id, System.Action onDone)
        {
            yield return MediaController.Instance.UploadThumbnailRoutine(id);
            onDone();
        }
    }
}
