/*
 * Loads an avatar by ID through RPM_AvatarLoader and passes it to a sibling RPM_AvatarToPlayerRig,
 * which binds it to the player rig. Only one avatar is kept at a time. ShowAvatar toggles the
 * avatar's skinned meshes, and OnDestroy signals the loader's cancellation token source.
 */
using Newtonsoft.Json;
using ReadyPlayerMe.Core;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class RPM_AvatarManager : MonoBehaviour
{
    GameObject currentLoadedAvatar;
    RPM_AvatarToPlayerRig avatarToPlayerRig;
    RPM_AvatarLoader avatarLoader = new RPM_AvatarLoader();

    private void Awake()
    {
        avatarToPlayerRig = GetComponent<RPM_AvatarToPlayerRig>();
    }

    /// <summary>
    /// Callers cannot await this async void method, so the callbacks are the only way they learn
    /// the outcome; a null result, or one without an Avatar, counts as failure.
    /// </summary>
    public async void LoadAvatar(string avatarID, System.Action callbackOnSuccess, System.Action callbackOnFail = null)
    {
        var avatarLoadResult = await avatarLoader.GetAvatar(avatarID, Lod.Medium, TextureAtlas.Medium);

        if (avatarLoadResult?.Avatar != null)
        {
            // The old avatar is removed only after the new one has loaded, so a failed load leaves
            // the current avatar in place.
            if (currentLoadedAvatar != null)
            {
                RemoveCurrentAvatar();
            }

            currentLoadedAvatar = avatarLoadResult.Avatar;
            currentLoadedAvatar.AddComponent<RPM_AvatarRigReferences>();
            avatarToPlayerRig.ChainAvatarToPlayerRig(avatarLoadResult);
            callbackOnSuccess?.Invoke();

        }
        else
        {
            Debug.LogError("Failed to load Avatar: "  + avatarID);
            callbackOnFail?.Invoke();

        }
    }


    void RemoveCurrentAvatar()
    {
        avatarToPlayerRig.DisconnectAvatar();
        Destroy(currentLoadedAvatar);
        currentLoadedAvatar = null;
    }

    public void ShowAvatar(bool show)
    {
        if (currentLoadedAvatar != null)
        {
            SkinnedMeshRenderer[] meshRenderers = currentLoadedAvatar.GetComponentsInChildren<SkinnedMeshRenderer>();

            foreach(SkinnedMeshRenderer  meshRenderer in meshRenderers)
            {
                meshRenderer.enabled = show;
            }

        }
    }

    void OnDestroy()
    {
        avatarLoader.cancelTokenSource.Cancel();
    }


}
