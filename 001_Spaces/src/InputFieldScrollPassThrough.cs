/*
 * Forwards scroll events that land on this UI element to the nearest ScrollRect among its parents,
 * so the wheel still scrolls the surrounding list; with no parent ScrollRect, Awake logs a warning
 * and scrolls are dropped.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InputFieldScrollPassThrough : MonoBehaviour, IScrollHandler
{
    private ScrollRect parentScrollRect;

    private void Awake()
    {
        // Automatically find the parent ScrollRect
        parentScrollRect = GetComponentInParent<ScrollRect>();
        if (parentScrollRect == null)
        {
            Debug.LogWarning("No ScrollRect found in parents of InputField: " + gameObject.name);
        }
    }

    public void OnScroll(PointerEventData eventData)
    {
        // Pass the scroll event to the parent ScrollRect
        if (parentScrollRect != null)
        {
            parentScrollRect.OnScroll(eventData);
        }
    }
}
