using UnityEngine;
using UnityEngine.UI;

public class ActionButtonManager : MonoBehaviour
{
    public Button screenshareButton;
    private bool isWindows = false;

    public void Awake()
    {
        // Because I'm sure that the platform is Windows
        isWindows = true;
    }

    private void Start()
    {
        // Awake always sets isWindows true, so the button is always shown.
        screenshareButton.gameObject.SetActive(isWindows);
    }
}
