/*
 * A Button companion that receives pointer-down events and does nothing with them.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class UploadButton : MonoBehaviour, IPointerDownHandler {
  public void OnPointerDown(PointerEventData eventData) {
  }
}
