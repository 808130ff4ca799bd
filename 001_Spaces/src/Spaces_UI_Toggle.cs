using UnityEngine.UI;

/// <summary>
/// The app's toggle.
/// </summary>
public class Spaces_UI_Toggle : Toggle
{
}
