namespace Melritec.Spaces
{
    /// <summary>
    /// Marks the synced variables (bool, int, float, string) for their syncer.
    /// </summary>
    public interface ISpacesNetworkVariable : ISpacesNetworkUpdateSender
    {
    }
}
