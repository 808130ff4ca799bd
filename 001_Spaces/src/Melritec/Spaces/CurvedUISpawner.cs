/*
 * Adds a CurvedUISettings component to each world-space canvas on the UI layer after every room
 * load. A canvas that has its own curved settings, or sits under a parent that has them, is
 * skipped. The handler is subscribed in Start on the RoomController singleton. The scan uses
 * FindObjectsOfType without the include-inactive flag, so canvases that are inactive at load time
 * are not affected.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using CurvedUI;
using Spaces;

namespace Melritec.Spaces
{
    public class CurvedUISpawner : MonoBehaviour
    {

        void Start()
        {
            RoomController.instance.OnRoomLoaded += AddCurvedUIToCanvases;
        }


        void AddCurvedUIToCanvases(string roomName = null)
        {       
            int uiLayer = LayerMask.NameToLayer("UI");

            foreach (Canvas canvas in FindObjectsOfType<Canvas>()) {


                // The TryGetComponent check skips canvases that already carry the component. This
                // keeps repeated room loads from adding a second one.
                if (canvas.renderMode == RenderMode.WorldSpace && canvas.gameObject.layer == uiLayer && !canvas.gameObject.TryGetComponent(out CurvedUISettings curvedUISetting))
                {

                    // if it has a curved component in a parent we don't need another one
                    CurvedUISettings parentCurvedUI = canvas.gameObject.GetComponentInParent<CurvedUISettings>();

                    if (parentCurvedUI == null)
                    {
                        Debug.Log("Addind CurvedUI to Canvas " + canvas.gameObject, canvas);
                        // The object is inactive while the component is added and its Angle is set
                        // to 0, so the component's enable logic runs with that angle once the
                        // object is reactivated.
                        canvas.gameObject.SetActive(false);
                        CurvedUISettings curvedUI = canvas.AddComponentIfMissing<CurvedUISettings>();
                        curvedUI.Angle = 0;
                        canvas.gameObject.SetActive(true);
                    }

                }
            }
        }
    }
}
