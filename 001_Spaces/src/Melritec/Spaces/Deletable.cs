/*
 * Deletes a grabbed object when the user asks for it. With an XR controller, a primary button
 * press starts a hold timer that releases the object and raises OnForwardDelete once deleteTimer
 * seconds pass. With a mouse controller, the delete hotkey does the same at once, or, on an
 * erasing board drawing, the timer starts right away with zero length. The interactor is set on
 * grab and cleared on release, and deleteTimerActive makes sure only one timer coroutine runs at a
 * time. A DeleteHandler on the interactor, if present, shows the progress.
 */
using System.Collections;
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(BaseGrabbable))]
    public class Deletable : MonoBehaviour
    {
        /// <summary>
        /// Raised when the object is to be deleted
        /// </summary>
        public event System.Action OnForwardDelete;

        /// <summary>
        /// Seconds the primary button must be held; the erasure path sets it to 0 for one delete
        /// and DeleteTimer restores it from defaultDeleteTimer.
        /// </summary>
        public float deleteTimer = 3;
        
        /// <summary>
        /// Indicator that delete timer is active
        /// </summary>
        private bool deleteTimerActive;
        
        /// <summary>
        /// Reference to interactor grabbing this object
        /// </summary>
        private SYLERIX_Controller interactor;
        
        /// <summary>
        /// Reference to the grabbable component
        /// </summary>
        private BaseGrabbable grabbable;

        private DeleteHandler deleteHandler;
        private Coroutine deleteCoroutine;

        /// <summary>
        /// Captured once in Awake so a temporary zero in deleteTimer can be undone.
        /// </summary>
        private float defaultDeleteTimer;

        private void Awake()
        {
            grabbable = GetComponent<BaseGrabbable>();
            // Awake runs before OnEnable, so grabbable is already set when the grab events are
            // subscribed.
            defaultDeleteTimer = deleteTimer;
        }

        private void OnEnable()
        {
            // Subscribe to grab events if grabbable component is attached
            if (grabbable)
            {
                grabbable.OnGrabbed += OnGrabbed;
                grabbable.OnReleased += OnReleased;
            }
        }

        private void OnDisable()
        {
            // Undone here, so each OnEnable subscribes once
            if (grabbable)
            {
                grabbable.OnGrabbed -= OnGrabbed;
                grabbable.OnReleased -= OnReleased;
            }
        }
        
        /// <summary>
        /// Callback fired when item is grabbed
        /// </summary>
        private void OnGrabbed(SYLERIX_Controller controller, Interactable interactable)
        {
            interactor = controller;
            
            // XR: each primary button press tries to start the hold timer until OnReleased
            // unsubscribes.
            if (controller is SYLERIX_XR_Controller)
            {
                controller.OnPrimaryButtonDown += HandleDeleteTimer;
            }
            else if (controller is SYLERIX_Mouse_Controller)
            {
                // With deleteTimer at 0 the coroutine's loop never runs (0 < 0 is false), so the
                // object is released and deleted inside this HandleDeleteTimer call, before the
                // first yield.
                if (TryGetComponent(out Draw draw) && draw.isBoardDrawing && draw.EnableErasure)
                {
                    deleteTimer = 0;
                    HandleDeleteTimer();
                }
                else
                    Singleton<HotkeyManager>.Instance.OnDeleteHotkeyDown += MouseDelete;
            }
        }

        /// <summary>
        /// Callback fired when item is released
        /// </summary>
        private void OnReleased(SYLERIX_Controller controller, Interactable interactable)
        {
            if (controller is SYLERIX_XR_Controller)
            {
                controller.OnPrimaryButtonDown -= HandleDeleteTimer;
            }
            else if (controller is SYLERIX_Mouse_Controller)
            {
                if (TryGetComponent(out Draw draw))
                {
                    controller.OnPrimaryButtonDown -= HandleDeleteTimer;
                }

                else
                    Singleton<HotkeyManager>.Instance.OnDeleteHotkeyDown -= MouseDelete;
            }
            
            // A hold still in progress is cancelled by the release, hiding the UI and clearing the
            // active flag.
            if (deleteCoroutine != null)
            {
                StopCoroutine(deleteCoroutine);
                ResetDeleteTimer();
            }
            
            // With no interactor, later HandleDeleteTimer and MouseDelete calls return early until
            // the next grab.
            interactor = null;
        }

        /// <summary>
        /// Hotkey path: no timer, just the same grab checks, then release and the delete event.
        /// </summary>
        void MouseDelete()
        {
            if (interactor == null)
                return;
            
            if (!grabbable.IsGrabbed)
                return;
            
            interactor.Release();
            OnForwardDelete.Invoke();
        }
        
        /// <summary>
        /// Starts timer if primary button is currently pressed.
        /// </summary>
        public void HandleDeleteTimer()
        {
            // Starts only while grabbed by a known controller; the active flag is set
            // synchronously inside StartCoroutine, so a second call in the same frame returns
            // here.
            if (interactor == null)
                return;
            
            if (!grabbable.IsGrabbed)
                return;

            if (deleteTimerActive)
                return;

            deleteCoroutine = StartCoroutine(DeleteTimer());
        }
        
        /// <summary>
        /// Coroutine for deleteTimer functionality
        /// </summary>
        public IEnumerator DeleteTimer()
        {
            // Spawn delete timer UI, if it exists
            deleteHandler = interactor.GetComponent<DeleteHandler>();
            if (deleteHandler != null)
            {
                deleteHandler.Canvas.SetActive(true);
            }

            // Check if primary button is still held, if not break from coroutine
            float passedTime = 0;
            deleteTimerActive = true;
            while (passedTime < deleteTimer)
            {
                // XR must keep the primary button down and mouse must keep the grip down; letting
                // go resets the UI and ends without deleting.
                if (interactor is SYLERIX_XR_Controller && !interactor.PrimaryButtonPressed ||
                    interactor is SYLERIX_Mouse_Controller && !interactor.GripPressed)
                {
                    ResetDeleteTimer();
                    yield break;
                }
                
                passedTime += Time.deltaTime;
                
                if (deleteHandler != null)
                {
                    // Example: deleteTimer 3 and passedTime 1.5 give a half-filled circle of 0.5;
                    // at 60 fps the hold lasts about 180 frames.
                    deleteHandler.progressCircle.fillAmount = passedTime / deleteTimer;
                }
                
                yield return null;
            }
            
            // Actual delete action
            ResetDeleteTimer();
            // The object is released before listeners of OnForwardDelete handle the deletion.
            interactor.Release();
            OnForwardDelete.Invoke();
            
            deleteTimer = defaultDeleteTimer;
        }

        /// <summary>
        /// Shared by the cancel, completion and release paths; clearing the flag lets a new hold
        /// start.
        /// </summary>
        private void ResetDeleteTimer()
        {
            if (deleteHandler != null)
            {
                deleteHandler.Canvas.SetActive(false);
                deleteHandler.progressCircle.fillAmount = 0;
            }
            deleteTimerActive = false;
        }
    }
}
