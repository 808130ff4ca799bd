// Stand-ins for WebXR, PlayFab (with its ClientModels) and UnityWeld: the app only imports their namespaces, so each holds one plain type.
namespace WebXR
{
    /// <summary>The display state of a WebXR session.</summary>
    public enum WebXRState
    {
        NORMAL,
        VR,
        AR
    }
}

namespace PlayFab
{
    /// <summary>The PlayFab settings.</summary>
    public static class PlayFabSettings
    {
    }
}

namespace PlayFab.ClientModels
{
    /// <summary>The result of a PlayFab login.</summary>
    public class LoginResult
    {
    }
}

namespace UnityWeld.Binding
{
    /// <summary>A one-way binding of a view model property.</summary>
    public class OneWayPropertyBinding
    {
    }
}
