using UnityEngine;

/// <summary>
/// Settings of the app's UI: the source that plays UI sounds.
/// </summary>
public class Spaces_UI_Settings : MonoBehaviour
{
    public static Spaces_UI_Settings instance;

    public AudioSource audioSource_canvasSpace;

    private void Awake()
    {
        instance = this;
    }
}
