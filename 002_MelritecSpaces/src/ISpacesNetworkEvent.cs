namespace Melritec.Spaces
{
    /// <summary>
    /// A network-wide event; its syncer fires it on every client.
    /// </summary>
    public interface ISpacesNetworkEvent : ISpacesNetworkUpdateSender
    {
        string name { get; }
    }
}
