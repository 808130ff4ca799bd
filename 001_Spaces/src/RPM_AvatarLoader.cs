using UnityEngine;

using ReadyPlayerMe.Core;
using System;
using GLTFast;
using System.Threading;
using System.IO;
using Cysharp.Threading.Tasks;
using Spaces;
using Cysharp.Threading.Tasks.Triggers;

public class RPM_AvatarLoader
{
    public enum CODEMATCH
    {
        NO_MATCH,
        SHORTCODE,
        LONGCODE
    }

    private GltfAsset gltf;

    // RPM long code has 24 alphanumeric characters
    private const string RPM_LONGCODE_PATTERN = "[a-z0-9]{24}";
    // RPM short code has 6 characters
    private const string RPM_SHORTCODE_PATTERN = "^[A-Z0-9]{6}$";

    // Default domain comes from the server base URL of the customization settings
    private static string defaultRPMDomain()
    {
        return Singleton<CustomizationLoader>.Instance.customizationSetting.ServerBaseURL + "avatars/";
    }

    private const string glbFileExtension = ".glb";
    private const string pngFileExtension = ".png";

    /// <summary>
    /// Shared across all instances. Cleared by either completion or failure.
    /// </summary>
    public static bool isBusy = false;

    public async UniTask<CompletionEventArgs> GetAvatar(string avatarID, Lod lod = Lod.Medium, TextureAtlas textureQuality = TextureAtlas.Medium)
    {
        CompletionEventArgs avatar = null;

        // Check which pattern URL string matches. Log error and return null if none matches.
        CODEMATCH matchedCodeMatch = DoesIDMatchRPMPattern(avatarID);

        if (matchedCodeMatch == CODEMATCH.LONGCODE || matchedCodeMatch == CODEMATCH.SHORTCODE)
        {
            // IsolateAvatarID runs both here and inside AssembleRPM_AvatarURL; running it twice
            // gives the same result.
            avatar = await LoadAvatar_RPMCore(
                AssembleRPM_AvatarURL(IsolateAvatarID(avatarID)),
                lod,
                textureQuality);

            // When avatar is loaded with Loader, Avatar returns null if avatar is addressed as thumbnail (this is expected as per RPM SDK).
            // For investigation: RPM may misrepresent availability of avatar impostors.
            if (avatar == null || avatar.Avatar == null) { Debug.LogWarning("Did not get Avatar."); }
            else
            {
                avatar.Avatar.name = "RPM Custom Avatar: " + avatar.Avatar.name;
            }
        }
        else
        {
            Debug.LogError("Avatar ID does not match known id pattern. ID: " + avatarID);
        }

        // Null only for a non-matching ID. A failed load returns an empty CompletionEventArgs,
        // whose Avatar is null.
        return avatar;
    }

    /// <summary>
    /// Assemble path link to the default avatar domain defined in RPM_AvatarLoader
    /// </summary>
    /// <param name="avatarID"></param>
    /// <returns></returns>
    public static string AssembleRPM_AvatarURL(string avatarID)
    {
        var url = defaultRPMDomain() + IsolateAvatarID(avatarID) + glbFileExtension;
        return url;
    }

    public void GetPortrait(string avatarID, Action<Sprite> callbackOnSuccess, Action callbackOnFail)
    {
        // Check which pattern URL string matches. Log error and return null if no match.
        CODEMATCH matchedCodeMatch = DoesIDMatchRPMPattern(avatarID);

        if (matchedCodeMatch == CODEMATCH.LONGCODE || matchedCodeMatch == CODEMATCH.SHORTCODE)
        {
            // If Built-in Avatar has a thumbnail, use it as portrait
            BuiltInAvatar builtInAvatar = AvatarController.BuiltInAvatarById(avatarID);

            // builtInAvatar is dereferenced without a check, so the lookup must return an object
            // for every matching ID.
            if (builtInAvatar.thumbnail != null)
            {
                callbackOnSuccess(builtInAvatar.thumbnail);
                return;
            }

            // The URL points at the .glb file; the render loader is given that model URL to
            // produce the image.
            LoadPortrait_RPMCore(AssembleRPM_AvatarURL(avatarID), callbackOnSuccess, callbackOnFail);
        }
        else
        {
            Debug.LogWarning("Avatar ID does not match known id pattern. ID: " + avatarID);
            callbackOnFail?.Invoke();
        }
    }

    /// <summary>
    /// Downloads and instantiates avatar asynchronously with the URL of the avatar.
    /// </summary>
    /// <param name="avatarURL">URL of the avatar .glb file.</param>
    /// <returns>Returns the completion args that contain the instantiated Avatar</returns>
    private async UniTask<CompletionEventArgs> LoadAvatar_RPMCore(string avatarURL, Lod lod = Lod.High, TextureAtlas textureQuality = TextureAtlas.High)
    {
        Debug.Log("LoadAvatar_RPMCore: " + avatarURL);
        // Pre-created so a failed load returns an empty args object rather than null.
        CompletionEventArgs avatarArgs = new CompletionEventArgs();

        AvatarObjectLoader avatarLoader = new AvatarObjectLoader(true);
        avatarLoader.AvatarConfig.Lod = lod;
        avatarLoader.AvatarConfig.TextureAtlas = textureQuality;

        EventHandler<CompletionEventArgs> onCompletedHandler = (sender, args) =>
        {
            Debug.Log("LoadAvatar_RPMCore done.");
            isBusy = false;
            avatarArgs = args;
        };
        EventHandler<FailureEventArgs> onfailedHandler = (sender, args) =>
        {
            Debug.LogError("LoadAvatar_RPMCore failed: " + args.Message + "(" + args.Type + ")");
            isBusy = false;
        };
    
        avatarLoader.OnCompleted += onCompletedHandler;
        avatarLoader.OnFailed += onfailedHandler;

        isBusy = true;
        await avatarLoader.LoadAvatarAsync(avatarURL);

        // Unsubscribe from event to avoid memory leaks on repeated requests.
        avatarLoader.OnCompleted -= onCompletedHandler;
        avatarLoader.OnFailed -= onfailedHandler;

        return avatarArgs;
    }

    private void LoadPortrait_RPMCore(string avatarURL, Action<Sprite> callbackOnSuccess, Action callbackOnFail)
    {
        Debug.Log($"LoadPortrait_RPMCore Portrait URL: {avatarURL}");

        AvatarRenderLoader portraitLoader = new AvatarRenderLoader();
        Texture2D tex = null;

        // The loader is not kept anywhere; these handlers are the only way results come back.
        portraitLoader.OnCompleted += (args) =>
        {
            Debug.Log("RPM Portrait Loader OnCompleted");

            tex = args;
            Sprite portrait = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            callbackOnSuccess?.Invoke(portrait);
        };

        Action<float, string> onProgressChanged = null;
        float lastProgressLogTime = 0f;

        onProgressChanged = (progress, whateverstring) =>
        {
            // Progress is logged at most about once per second of game time.
            if (Time.time > lastProgressLogTime + 1f)
            {
                Debug.Log("Downloading portrait..." + (progress * 100f).ToString("F0") + "% from URL: " + avatarURL);
                lastProgressLogTime = Time.time;
            }
        };

        portraitLoader.ProgressChanged += onProgressChanged;

        portraitLoader.OnFailed += (failureType, message) =>
        {
            Debug.LogError("RPM Portrait Loader Failed: " + failureType.ToString() + ", " + message);
            callbackOnFail?.Invoke();
        };

        Debug.Log("LoadPortrait_RPMCore LoadRender");
        portraitLoader.LoadRender(avatarURL, AvatarRenderScene.FullBodyPostureTransparent, null, null);
    }

    public static CODEMATCH DoesIDMatchRPMPattern(string avatarID)
    {
        // Check if URL string is int(avatar short code) or fullURL, and grab the avatarID
        if (!string.IsNullOrEmpty(avatarID))
        {
            // Long code is checked first, so an ID containing a 24-character lowercase run counts
            // as long even if it is otherwise short-shaped.
            if (System.Text.RegularExpressions.Regex.Match(avatarID, RPM_LONGCODE_PATTERN).Success)
            {
                return CODEMATCH.LONGCODE;
            }

            if (System.Text.RegularExpressions.Regex.Match(avatarID, RPM_SHORTCODE_PATTERN).Success)
            {
                return CODEMATCH.SHORTCODE;
            }
        }

        return CODEMATCH.NO_MATCH;
    }

    public static string IsolateAvatarID (string url)
    {
        // Non-matching input, including null, yields an empty string, so the URL then ends in just
        // the domain and extension.
        if (url == null) return "";

        System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(url, RPM_LONGCODE_PATTERN);
        if (match.Success)
        {
            return match.Value;
        }

        match = System.Text.RegularExpressions.Regex.Match(url, RPM_SHORTCODE_PATTERN);
        if (match.Success)
        {
            return match.Value;
        }
        else
        {
            return "";
        }
    }

    public CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
}
