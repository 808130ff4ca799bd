// Stand-in for ExitGames.Client.Photon (the Photon client library): the debug levels that the chat listener gets, and the StructWrapping namespace the files import.
namespace ExitGames.Client.Photon
{
    /// <summary>The level of a message passed to a listener's DebugReturn.</summary>
    public enum DebugLevel
    {
        OFF = 0,
        ERROR = 1,
        WARNING = 2,
        INFO = 3,
        ALL = 5
    }
}

namespace ExitGames.Client.Photon.StructWrapping
{
    /// <summary>The pools of wrapped values; the namespace exists for the files' using lines.</summary>
    public static class StructWrapperPools
    {
    }
}
