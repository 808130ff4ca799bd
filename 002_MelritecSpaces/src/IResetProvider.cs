namespace Melritec.Spaces.SDK
{
    /// <summary>
    /// Something room content can ask to reset, now or after a delay.
    /// </summary>
    public interface IResetProvider
    {
        bool IsResetting { get; }
        void DoReset();
        void DoReset(float delay);
    }
}
