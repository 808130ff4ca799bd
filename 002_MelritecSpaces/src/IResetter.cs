namespace Melritec.Spaces.SDK
{
    /// <summary>
    /// A resetter that names the objects it resets.
    /// </summary>
    public interface IResetter
    {
        object[] ObjectsToReset { get; }
    }
}
