/*
 * A Unity component that marks an object as something a controller can hover over and, when
 * enabled, interact with. It holds the acting and touching controllers, an audio source and a
 * rigidbody, and fills the last two in Awake when they are left empty. Hover start and end are
 * raised two ways: a C# event that passes the controller and this object, then a UnityEvent with
 * no arguments.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace Pritatec
{
    public class Interactable : MonoBehaviour
    {
        [Tooltip("Can this object be grabbed / interacted with? Not-interactables will still be hovered.")]
        [SerializeField] private bool isInteractable = true;
        public bool IsInteractable { get { return isInteractable; } set { isInteractable = value; } }
        
        [Header("Interactable Settings")]
        [Tooltip("The higher the earlier. There can be only one.")]
        [FormerlySerializedAs("grabPriority")] public int interactionPriority;
        
        [Tooltip("Is this object hovered by one (or both) controllers?")]
        private bool isHovered;
        public bool IsHovered { get { return isHovered; } set { isHovered = value; } }
        [HideInInspector] public Rigidbody connectedRigidbody;
        [Tooltip("The interactor acting on this Interactable")] public Pritatec.SYLERIX_Controller interactor;
        [Tooltip("The interactor touching this Interactable")] public Pritatec.SYLERIX_Controller touchingInteractor;
        [Tooltip("The audio source component for this Interactable")] public AudioSource audioSource;
        [Tooltip("Event for when a controller starts hovering over this Interactable")] public UnityEvent OnHoverStartEvent;
        [Tooltip("Event for when a controller stops hovering over this Interactable")] public UnityEvent OnHoverEndEvent;
        
        [Tooltip("Delegate for when this Interactable is interacted by an interactor")]
        public delegate void ControllerInteraction(Pritatec.SYLERIX_Controller controller, Interactable interactable);
        [Tooltip("Event for when a controller starts hovering over this Interactable")]
        public event ControllerInteraction OnHoverStart;  
        [Tooltip("Event for when a controller stops hovering over this Interactable")]
        public event ControllerInteraction OnHoverEnd;  

        #region Interactions

        /// <summary>
        /// Subclasses that override this must call the base method, or the missing references stay
        /// null.
        /// </summary>
        protected virtual void Awake()
        {
            // Get components if not set manually
            if(audioSource == null) audioSource = GetComponent<AudioSource>();
            // GetComponentInParent also searches ancestors, so a rigidbody on a parent object is
            // used.
            if(connectedRigidbody == null) connectedRigidbody = GetComponentInParent<Rigidbody>();
        }

        internal virtual void OnControllerHoverStart(Pritatec.SYLERIX_Controller controller)
        {
            // The null-conditional call skips the event when it has no subscribers; code
            // subscribers run before the UnityEvent listeners.
            OnHoverStart?.Invoke(controller, this);
            OnHoverStartEvent.Invoke();
        }
        
        internal virtual void OnControllerHoverEnd(Pritatec.SYLERIX_Controller controller)
        {
            OnHoverEnd?.Invoke(controller, this);
            OnHoverEndEvent.Invoke();
        }
        #endregion
    }
}
