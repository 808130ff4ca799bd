namespace Spaces
{
    /// <summary>
    /// The player controller the room controller names by alias.
    /// </summary>
    public class PlayerController
    {
    }
}
