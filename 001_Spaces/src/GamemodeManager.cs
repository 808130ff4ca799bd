using System;

/// <summary>
/// Switches between normal use and the runtime editor, and tells listeners; also holds how the
/// app is used (the avatar mode).
/// </summary>
public class GamemodeManager : Singleton<GamemodeManager>
{
    public enum Gamemode { Normal, Edit }

    public static class eGameMode
    {
        public const Spaces.Gamemode.GameMode DESKTOP = Spaces.Gamemode.GameMode.SpatialComputing;
    }

    public Spaces.Gamemode.GameMode gameMode = Spaces.Gamemode.GameMode.SpatialComputing;

    /// <summary>
    /// Raised with the new mode on every switch. A field, as listeners' invocation lists are read.
    /// </summary>
    public Action<Gamemode> OnGamemodeChanged;

    private Gamemode currentGamemode = Gamemode.Normal;

    public void ToggleEditMode()
    {
        SetGamemode(currentGamemode == Gamemode.Edit ? Gamemode.Normal : Gamemode.Edit);
    }

    public void DisableEditMode()
    {
        SetGamemode(Gamemode.Normal);
    }

    private void SetGamemode(Gamemode mode)
    {
        currentGamemode = mode;
        OnGamemodeChanged?.Invoke(mode);
    }
}
