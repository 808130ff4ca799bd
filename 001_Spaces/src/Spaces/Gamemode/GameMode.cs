namespace Spaces.Gamemode
{
    /// <summary>
    /// How the app is used: in spatial computing the desktop avatar only walks.
    /// </summary>
    public enum GameMode
    {
        SpatialComputing
    }
}
