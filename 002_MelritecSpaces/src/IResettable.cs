namespace Melritec.Spaces
{
    /// <summary>
    /// State that a resetter can save as original and restore. IsResetting stays true while a
    /// reset takes more than one frame.
    /// </summary>
    public interface IResettable
    {
        bool IsResetting { get; }
        void SetCurrentStateAsOriginal();
        void ResetObject();
    }
}
