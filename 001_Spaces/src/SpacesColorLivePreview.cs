/*
 * Forwards picked colors to a SpacesColorProperty in the scene, and looks one up again when the
 * cached one is missing or disabled.
 */
using UnityEngine;

public class SpacesColorLivePreview : MonoBehaviour
{
    private SpacesColorProperty spacesColorProperty;

    public void OnColorChanged(Color color)
    {
        // Pure white is dropped and never reaches the property.
        if (color == Color.white) { return; }
        if (spacesColorProperty == null || !spacesColorProperty.enabled)
        {
            spacesColorProperty = FindObjectOfType<SpacesColorProperty>();
        }
        if (spacesColorProperty != null)
        {
            spacesColorProperty.color = color;
        }
    }
}
