/// <summary>
/// A serializable record of a sticky note's text, color and size, compared by value in Equals; the
/// three-argument constructor also sets the inherited isInitialized flag.
/// </summary>
[System.Serializable]
public class StickyNoteProperties : AdditionalWorkspaceProperties
{
    /// <summary>
    /// small, medium and large convert to 0, 1 and 2, the indexes StickyNote uses for its scales.
    /// </summary>
    [System.Serializable]
    public enum Size { small, medium, large }
    [System.Serializable]
    public enum ColorSelection { yellow, blue, red, green }
    public string text;
    public UnityEngine.Color color;
    public Size size;

    public StickyNoteProperties() { }
    public StickyNoteProperties(string text, UnityEngine.Color color, Size size)
    {
        isInitialized = true;
        this.text = text;
        this.size = size;
        this.color = color;
    }

    public override bool Equals(object obj)
    {
        if (obj is StickyNoteProperties other)
        {
            // Color.Equals compares each float component exactly.
            return this.text == other.text &&
                   this.color.Equals(other.color) &&
                   this.size == other.size;
        }
        return false;
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }
}
