// Stand-in for Ready Player Me's avatar loaders (ReadyPlayerMe.Core): a known id gives a plain humanoid, an unknown one fails, as the service would.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ReadyPlayerMe.StandIn;
using UnityEngine;

namespace ReadyPlayerMe.Core
{
    /// <summary>
    /// Loads an avatar by URL. For an id that the service knows (see AvatarService), it builds
    /// the humanoid (Humanoid.Build) and raises OnCompleted with it and the avatar's metadata;
    /// for an unknown id it raises OnFailed (ModelDownloadError, "404"), as the service would.
    /// The load is finished when the returned task is.
    /// </summary>
    public class AvatarObjectLoader
    {
        public AvatarConfig AvatarConfig = new AvatarConfig();

        public event EventHandler<CompletionEventArgs> OnCompleted;
        public event EventHandler<FailureEventArgs> OnFailed;

        public AvatarObjectLoader(bool useDefaultGLTFDeferAgent = true)
        {
        }

        public Task LoadAvatarAsync(string url)
        {
            string id = AvatarService.IdFromUrl(url);
            if (!AvatarService.TryGet(id, out AvatarMetadata metadata))
            {
                OnFailed?.Invoke(this, new FailureEventArgs
                {
                    Url = url,
                    Type = FailureType.ModelDownloadError,
                    Message = "Failed to download glb model: 404 Not Found (" + url + ")",
                });
                return Task.CompletedTask;
            }
            GameObject avatar = Humanoid.Build(id, metadata);
            OnCompleted?.Invoke(this, new CompletionEventArgs { Avatar = avatar, Url = url, Metadata = metadata });
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Requests a 2D render of an avatar: a known avatar gives a blank placeholder portrait (no
    /// renderer here), an unknown one fails with ModelDownloadError.
    /// </summary>
    public class AvatarRenderLoader
    {
        public event Action<float, string> ProgressChanged;
        public event Action<Texture2D> OnCompleted;
        public event Action<FailureType, string> OnFailed;

        public void LoadRender(string url, AvatarRenderScene renderScene, string renderBlendShapeMesh = null, Dictionary<string, float> renderBlendShapes = null)
        {
            string id = AvatarService.IdFromUrl(url);
            if (!AvatarService.TryGet(id, out _))
            {
                OnFailed?.Invoke(FailureType.ModelDownloadError, "Failed to download render: 404 Not Found (" + url + ")");
                return;
            }
            ProgressChanged?.Invoke(1f, "render");
            OnCompleted?.Invoke(new Texture2D(256, 256));
        }
    }

    public static class AvatarMeshExtensions
    {
        /// <summary>The skinned mesh renderer of that part of the avatar (Wolf3D_Head, Wolf3D_Beard, Wolf3D_Teeth, Wolf3D_Body for the full body); null if the avatar has none.</summary>
        public static SkinnedMeshRenderer GetMeshRenderer(this GameObject avatar, MeshType meshType)
        {
            string name = Humanoid.MeshName(meshType);
            foreach (SkinnedMeshRenderer renderer in avatar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.gameObject.name == name) return renderer;
            }
            return null;
        }
    }
}
