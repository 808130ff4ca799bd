/*
 * Component that hides its own GameObject once Unity calls Start.
 */
using UnityEngine;


public class SpacesFixedScreenSharingScreen : MonoBehaviour
{
    public Transform vrStartButton;

    void Start()
    {
        gameObject.SetActive(false);
    }

    public float size = 1f;
    /// <summary>
    /// Base width and height, a 16:9 ratio (2.88 / 1.62).
    /// </summary>
    private readonly Vector2 baseDimensions = new Vector2(2.88f, 1.62f);
}
