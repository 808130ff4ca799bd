using UnityEngine.UI;

/// <summary>
/// The app's button.
/// </summary>
public class Spaces_UI_Button : Button
{
}
