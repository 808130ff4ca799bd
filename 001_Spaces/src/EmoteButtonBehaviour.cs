/*
 * Plays this GameObject's Animation whenever its Button is clicked, and listens for clicks only
 * while the component is enabled.
 */
using UnityEngine;
using UnityEngine.UI;

public class EmoteButtonBehaviour : MonoBehaviour
{
    private Button ownButton;
    private Animation ownAnimation;

    private void Awake()
    {
        ownButton = GetComponent<Button>();
        ownAnimation = GetComponent<Animation>();
    }

    private void OnEnable()
    {
        // OnDisable removes this listener again, so enable and disable cycles never stack
        // duplicate handlers.
        ownButton.onClick.AddListener(IsClicked);
    }

    private void IsClicked()
    {
        ownAnimation.Play();
    }

    private void OnDisable()
    {
        ownButton.onClick.RemoveListener(IsClicked);
    }
}
