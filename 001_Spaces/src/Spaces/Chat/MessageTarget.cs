namespace Spaces.Chat
{
    /// <summary>
    /// Who a chat message goes to.
    /// </summary>
    public enum MessageTarget
    {
        None,
        CurrentRoom,
        CurrentEvent,
        SpecificUser
    }
}
