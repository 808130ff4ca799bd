/*
 * Loads an avatar from a serialized URL when the object starts, names it, and places it one unit
 * below an optional character transform with the same rotation. LoadAvatar awaits the loader and
 * passes the resulting GameObject to the virtual AvatarLoadedCallback, which subclasses extend
 * with more setup.
 */
using UnityEngine;
using ReadyPlayerMe.Core;

public class LoadRPMAvatar : MonoBehaviour
{
    [SerializeField] private string avatarUrl;
    [Space]
    [SerializeField] private string avatarName = "MyAvatar";
    [SerializeField] private Transform characterController;

    private void Start()
    {
        LoadAvatar();
    }

    private async void LoadAvatar()
    {
        if (string.IsNullOrEmpty(avatarUrl))
        {
            Debug.LogWarning("URL Not set");
            return;
        }

        var avatarLoader = new RPM_AvatarLoader();

        var result = await avatarLoader.GetAvatar(avatarUrl, Lod.Medium, TextureAtlas.Medium);

        AvatarLoadedCallback(result.Avatar);
    }

    /// <summary>
    /// targetSize is not read here; it exists so overrides receive the same value.
    /// </summary>
    protected virtual void AvatarLoadedCallback(GameObject avatar, float targetSize = .0f)
    {
        if (!string.IsNullOrEmpty(avatarName))
        {
            avatar.name = avatarName;
        }

        if (characterController != null)
        {
            // Vector3.down lowers the avatar by one world unit: a controller at (0, 1.8, 0) puts
            // the avatar at (0, 0.8, 0).
            avatar.transform.position = characterController.position + Vector3.down;
            avatar.transform.rotation = characterController.rotation;
        }
        Debug.Log("Avatar Loaded! " + avatar.name);
    }
}
