/*
 * Base component for an XR controller that turns per-frame button states into events and manages
 * touching and grabbing interactables. Subclasses supply the button and motion values through the
 * abstract properties. Trigger callbacks pick the highest-priority Interactable under the
 * collider. FixedUpdate ends that touch once collisions stop arriving. Update raises input events,
 * releases the held BaseGrabbable when its button lifts, drives its per-frame update and
 * onBeforeRender hook, and then tries a grab. A positive grace window lets a fresh button press
 * still grab an object reached just afterwards, and a negative grace window keeps a just-lost
 * touch grabbable briefly.
 */
using System;

using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
    public abstract class SYLERIX_Controller : MonoBehaviour
    {
        [Tooltip("Allow grabbing on contact after trigger or grip button for pressed for this time.")]
        public float grabPositiveGraceTime = .5f;
        /// <summary>
        /// Seconds after touch is lost during which graceTouchedInteractable can still be grabbed.
        /// </summary>
        public float grabNegativeGraceTime = .1f;
    
        [Tooltip("The interactable that is currently touched by the controller with the highest priority")]
        public Interactable touchedInteractable;
    
        [Tooltip("Only interact with objects on these layers.")]
        public LayerMask layerMask;
    
        [Tooltip("The position and rotation where objects are held. If null this GameObject is used.")]
        public Transform attachTransform;
    
        [Tooltip("Your tracking space origin. If not set, looks for an object tagged PlayerOrigin.")]
        public Transform trackingOriginTransform;
    
        [Tooltip("The interactable that is currently grabbed by the controller")]
        public BaseGrabbable grabbedBaseGrabbable;
    
        [Tooltip("The render model of the controller")]
        public GameObject renderModel;
    
        [Tooltip("Whether the controller will be hidden when it grabs an object")]
        public bool hideOnGrab;
    
        /// <summary>
        /// Time.time of the last trigger press, set in Update and reset to 0 by Release; it is the
        /// start of the positive grace window.
        /// </summary>
        protected float triggerDownTime;
        protected float gripDownTime;
        /// <summary>
        /// lastTouchedTime and graceTouchedInteractable are written together in OnTriggerStay and
        /// make up the negative grace window.
        /// </summary>
        protected float lastTouchedTime;
        protected Interactable graceTouchedInteractable;
    
        [Tooltip("Triggered when an object is just grabbed")]
        public UnityEvent OnGrab;
    
        [Tooltip("Triggered when an object is just released")]
        public UnityEvent OnRelease;
    
        [Tooltip("Event triggered when the trigger is pressed")]
        public event Action OnTriggerDown;
    
        [Tooltip("Event triggered when the trigger is released")]
        public event Action OnTriggerUp;
    
        [Tooltip("Event triggered when the grip is pressed")]
        public event Action OnGripDown;
    
        [Tooltip("Event triggered when the grip is released")]
        public event Action OnGripUp;
    
        [Tooltip("Event triggered when the touchpad is pressed")]
        public event Action OnTouchpadDown;
    
        [Tooltip("Event triggered when the touchpad is released")]
        public event Action OnTouchpadUp;
    
        [Tooltip("Event triggered when the primary button is pressed")]
        public event Action OnPrimaryButtonDown;
    
        [Tooltip("Event triggered when the primary button is released")]
        public event Action OnPrimaryButtonUp;
    
        [Tooltip("Event triggered when the secondary button is pressed")]
        public event Action OnSecondaryButtonDown;
    
        [Tooltip("Event triggered when the secondary button is released")]
        public event Action OnSecondaryButtonUp;
    
        [Tooltip("Event triggered when the menu button is pressed")]
        public event Action OnMenuButtonDown;
    
        [Tooltip("Event triggered when the menu button is released")]
        public event Action OnMenuButtonUp;
    
        [Tooltip("This interactor just touched an Interactable.")]
        public UnityEvent OnTouchStartEvent;
    
        [Tooltip("This interactor just stopped touching an Interactable. (Might be because it was grabbed)")]
        public UnityEvent OnTouchEndEvent;
    
        /// <summary>
        /// Whether the held object's GrabbedOnBeforeRender is subscribed to
        /// Application.onBeforeRender; it stops a second subscription and tells Release to
        /// unsubscribe.
        /// </summary>
        [Tooltip("Whether the onBeforeRender function is active")]
        private bool onBeforeRenderActive;
    
        /// <summary>
        /// Counts FixedUpdate steps since the touched interactable last collided; it is reset to 0
        /// by TouchStart and by a repeat collision with the same interactable.
        /// </summary>
        protected int physicsUpdatesSinceLastInteractableCollision;
    
        [Tooltip("Whether the controller is the local player's controller")]
        public bool isLocal { get { return true; } }
        [Tooltip("The velocity of the controller in m/s")]
        public abstract Vector3 Velocity { get; }
        [Tooltip("The angular velocity of the controller in rad/s")]
        public abstract Vector3 AngularVelocity { get; }
        [Tooltip("The direction of the Touchpad or Joystick")]
        public abstract Vector2 GetAxis { get; }
        [Tooltip("Whether the controller is the right hand controller")]
        public abstract bool isRight { get; }
        [Tooltip("Whether the controller is the Oculus Rift controller")]
        public abstract bool isRift { get; }
    
        [Tooltip("Whether the trigger is currently pressed")]
        public abstract bool TriggerDown { get; }
        [Tooltip("Whether the trigger is currently released")]
        public abstract bool TriggerUp { get; }
        [Tooltip("Whether the trigger is currently being pressed")]
        public abstract bool TriggerPressed { get; }
        [Tooltip("The current value of the trigger")]
        public abstract float TriggerValue { get; }
    
        [Tooltip("Whether the grip is currently pressed")]
        public abstract bool GripDown { get; }
        [Tooltip("Whether the grip is currently released")]
        public abstract bool GripUp { get; }
        [Tooltip("Whether the grip is currently being pressed")]
        public abstract bool GripPressed { get; }
        [Tooltip("The current value of the grip")]
        public abstract float GripValue { get; }
    
        [Tooltip("Whether the Touchpad was pressed down in the current frame")]
        public abstract bool TouchpadDown { get; }
        [Tooltip("Whether the Touchpad was released in the current frame")]
        public abstract bool TouchpadUp { get; }
        [Tooltip("Whether the Touchpad is currently pressed")]
        public abstract bool TouchpadPressed { get; }
    
        [Tooltip("Whether the Primary Button is currently pressed")]
        public abstract bool PrimaryButtonDown { get; }
        [Tooltip("Whether the Primary Button was released in the current frame")]
        public abstract bool PrimaryButtonUp { get; }
        [Tooltip("Whether the Primary Button is currently pressed")]
        public abstract bool PrimaryButtonPressed { get; }
    
        [Tooltip("Whether the Secondary Button is currently pressed")]
        public abstract bool SecondaryButtonDown { get; }
        [Tooltip("Whether the Secondary Button was released in the current frame")]
        public abstract bool SecondaryButtonUp { get; }
        [Tooltip("Whether the Secondary Button is currently pressed")]
        public abstract bool SecondaryButtonPressed { get; }
    
        [Tooltip("Whether the Menu Button is currently pressed")]
        public abstract bool MenuButtonDown { get; }
        [Tooltip("Whether the Menu Button was released in the current frame")]
        public abstract bool MenuButtonUp { get; }
        [Tooltip("Whether the Menu Button is currently pressed")]
        public abstract bool MenuButtonPressed { get; }
    
        /// <summary>
        /// True only while the trigger is still held and less than grabPositiveGraceTime has passed
        /// since it went down. Example with 0.5: pressed at t=10.0, true at t=10.3, false at
        /// t=10.6.
        /// </summary>
        public bool isWithinTriggerDownGraceTime { get { return TriggerPressed && Time.time - triggerDownTime < grabPositiveGraceTime; } }
        public bool isWithinGripDownGraceTime { get { return GripPressed && Time.time - gripDownTime < grabPositiveGraceTime; } }
        /// <summary>
        /// Example with grabNegativeGraceTime 0.1: last touched at t=5.00, true at t=5.08, false at
        /// t=5.12.
        /// </summary>
        public bool isWithinGrabNegativeGraceTime { get { return graceTouchedInteractable != null && Time.time - lastTouchedTime < grabNegativeGraceTime; } }
    
        [Tooltip("Sends a haptic pulse to the controller")]
        public virtual void TriggerHapticPulse(ushort pulse, float delay = 0.0f) { }
    
        protected virtual void Awake()
        {
            onBeforeRenderActive = false;
            graceTouchedInteractable = null;
    
            //The hover sphere is placed at the end of the controller so that objects are grabbed from there instead of the middle of the hand.
            if (attachTransform == null)
            {
                attachTransform = transform;
            }
    
            //Set up default layer mask so that hands can't grab other hands or the player.
            if (layerMask == 0)
            {
                // A mask of 0 selects no layers, so an unset inspector value gets these two named
                // layers instead.
                layerMask = LayerMask.GetMask("Interactable") | LayerMask.GetMask("Interactable Handling");
            }
        }
    
        protected virtual void Start()
        {
            //Grab tracking origin if not set or accessable
            if (trackingOriginTransform == null)
            {
                // When nothing is assigned, an active object with this tag must exist; otherwise
                // reading .transform on the null result throws.
                trackingOriginTransform = GameObject.FindGameObjectWithTag("PlayerOrigin").transform;
            }
        }
    
        /// <summary>
        /// The order matters: input events first, then release, then the held object's update,
        /// grace expiry and finally the grab attempt, so a button lifted this frame releases before
        /// any new grab is checked.
        /// </summary>
        public virtual void Update()
        {
            //Check For Inputs 
            if (TriggerDown)
            {
                triggerDownTime = Time.time;
                OnTriggerDown?.Invoke();
            }
    
            if (TriggerUp)
            {
                OnTriggerUp?.Invoke();
            }
    
            if (GripDown)
            {
                gripDownTime = Time.time;
                OnGripDown?.Invoke();
            }
    
            if (GripUp)
            {
                OnGripUp?.Invoke();
            }
    
            if (TouchpadDown)
            {
                OnTouchpadDown?.Invoke();
            }
    
            if (TouchpadUp)
            {
                OnTouchpadUp?.Invoke();
            }
    
            if (PrimaryButtonDown)
            {
                OnPrimaryButtonDown?.Invoke();
            }
    
            if (PrimaryButtonUp)
            {
                OnPrimaryButtonUp?.Invoke();
            }
    
            if (SecondaryButtonDown)
            {
                OnSecondaryButtonDown?.Invoke();
            }
    
            if (SecondaryButtonUp)
            {
                OnSecondaryButtonUp?.Invoke();
            }
    
            if (MenuButtonDown)
            {
                OnMenuButtonDown?.Invoke();
            }
    
            if (MenuButtonUp)
            {
                OnMenuButtonUp?.Invoke();
            }
    
            //Check if object and hand should Release
            if (grabbedBaseGrabbable != null)
            {
                // For TriggerAndGrip the object stays held while either button is still down:
                // lifting only the trigger while the grip is held keeps it. It is released once
                // one button lifts with the other already up, or both lift in the same frame.
                if (grabbedBaseGrabbable.grabButton == BaseGrabbable.INTERACTIONBUTTON.Trigger && TriggerUp ||
                    grabbedBaseGrabbable.grabButton == BaseGrabbable.INTERACTIONBUTTON.Grip && GripUp ||
                    (grabbedBaseGrabbable.grabButton == BaseGrabbable.INTERACTIONBUTTON.TriggerAndGrip &&
                    ((TriggerUp && !GripPressed) || (GripUp && !TriggerPressed) || (TriggerUp && GripUp))))
                {
                    Release();
                }
            }
    
            //Update the grabbed object when on before render is not implemented. Important for preventing jitter
            if (grabbedBaseGrabbable != null)
            {
                // Subscribes once per grab; Release removes the subscription and clears the flag.
                if (!onBeforeRenderActive)
                {
                    onBeforeRenderActive = true;
                    Application.onBeforeRender += grabbedBaseGrabbable.GrabbedOnBeforeRender;
                }
    
                grabbedBaseGrabbable.GrabbedUpdate();
            }
    
            //Check if grace period expired.
            if (!isWithinGrabNegativeGraceTime)
            {
                graceTouchedInteractable = null;
            }
    
            //Check for grab.
            Interactable curInteractable = touchedInteractable;
            // The grace interactable is used only when nothing is held and nothing is touched
            // right now.
            if (grabbedBaseGrabbable == null && touchedInteractable == null && graceTouchedInteractable != null)
            {
                curInteractable = graceTouchedInteractable;
            }
    
            // Holding the button is enough here, but OnTriggerStay stops updating touches once a
            // button has been held longer than grabPositiveGraceTime. So pressing first and
            // reaching an object within that window grabs it, while reaching it later does not
            // start a touch.
            if (grabbedBaseGrabbable == null && curInteractable != null && curInteractable.IsInteractable && curInteractable.isActiveAndEnabled && curInteractable is BaseGrabbable)
            {
                //Grab as BaseGrabbable since only these can be grabbed
                if (
                    ((curInteractable as BaseGrabbable).grabButton == BaseGrabbable.INTERACTIONBUTTON.Trigger && (TriggerPressed || isWithinTriggerDownGraceTime || (isWithinGrabNegativeGraceTime && TriggerPressed))) ||
                    ((curInteractable as BaseGrabbable).grabButton == BaseGrabbable.INTERACTIONBUTTON.Grip && (GripPressed || isWithinGripDownGraceTime || (isWithinGrabNegativeGraceTime && GripPressed))) ||
                    ((curInteractable as BaseGrabbable).grabButton == BaseGrabbable.INTERACTIONBUTTON.TriggerAndGrip && (TriggerPressed || GripPressed || isWithinGripDownGraceTime || isWithinTriggerDownGraceTime || (isWithinGrabNegativeGraceTime && (TriggerPressed || GripPressed))))
                    )
                    {
                        Grab(curInteractable as BaseGrabbable);
                    }
                }
        }
    
        protected virtual void FixedUpdate()
        {
            //Update the grabbed object as soon as physics process is called. Important for physics calculations.
            if (grabbedBaseGrabbable != null)
            {
                // Runs with each physics step so the held object's physics follows the controller.
                grabbedBaseGrabbable.GrabbedFixedUpdate();
            }
    
            //Check for touch end.
            if (touchedInteractable != null)
            {
                physicsUpdatesSinceLastInteractableCollision++;
                // The touch ends after six consecutive physics steps without a matching collision,
                // about 0.12 s at a 0.02 s fixed timestep.
                if (physicsUpdatesSinceLastInteractableCollision >= 6)
                {
                    ClearTouchedInteractable();
                }
            }
        }
    
        /// <summary>
        /// Guards TouchEnd, which dereferences touchedInteractable without a null check.
        /// </summary>
        internal void ClearTouchedInteractable()
        {
            if (touchedInteractable != null)
            {
                TouchEnd();
            }
        }
    
        protected virtual void OnTriggerEnter(Collider other)
        {
            // First contact runs the same logic as ongoing contact, so a touch can start in the
            // very frame the collider enters.
            OnTriggerStay(other);
        }
    
        protected virtual void OnTriggerStay(Collider other)
        {
            //Check if not on ignored layer
            if (((1 << other.gameObject.layer) & layerMask) == 0)
            {
                return;
            }
    
            //Start grabbing if triggerDown and or gripDown durring the gracetime (Needed for correct prioritysystem)
            if ((TriggerPressed && !isWithinTriggerDownGraceTime) || (GripPressed && !isWithinGripDownGraceTime))
                return;
    
            UpdateTouchedInteractable(other);
            
            //set grace time
            if (grabbedBaseGrabbable == null && touchedInteractable != null && touchedInteractable.IsInteractable)
            {
                lastTouchedTime = Time.time;
                graceTouchedInteractable = touchedInteractable;
            }
        }
    
        protected virtual void UpdateTouchedInteractable(Collider other)
        {
            // Collects Interactables on the collider's object and its parents, keeping the enabled
            // one with the highest interactionPriority; on a tie the first one found is kept
            // because the comparison is strict.
            Interactable[] interactables = other.GetComponentsInParent<Interactable>();
            Interactable newPriorityInteractable = null;
            //Get the active interactable with the highes priority
            foreach (Interactable i in interactables)
            {
                if (i.enabled)
                {
                    if (newPriorityInteractable == null || i.interactionPriority > newPriorityInteractable.interactionPriority)
                    {
                        newPriorityInteractable = i;
                    }
                }
            }
    
            if (newPriorityInteractable == null) { return; } //No interactable selected;
    
            // The touch moves only to a strictly higher priority. Example: touching A (priority
            // 1), then colliding with B (priority 2) switches to B, while colliding with C
            // (priority 1) is ignored and does not reset the counter.
            if (touchedInteractable == null)
            {
                TouchStart(newPriorityInteractable);
            }
            else if (newPriorityInteractable.interactionPriority > touchedInteractable.interactionPriority)
            {
                TouchEnd();
                TouchStart(newPriorityInteractable);
            }
            else if (newPriorityInteractable == touchedInteractable)
            {
                physicsUpdatesSinceLastInteractableCollision = 0;
            }
        }
    
        /// <summary>
        /// Does not end a previous touch; callers must call TouchEnd first, as
        /// UpdateTouchedInteractable does.
        /// </summary>
        public virtual void TouchStart(Interactable i)
        {
            //Update the hovering state
            i.IsHovered = true;
            i.OnControllerHoverStart(this);
            touchedInteractable = i;
            // Links the interactable back to this controller until TouchEnd clears it.
            touchedInteractable.touchingInteractor = this;
            physicsUpdatesSinceLastInteractableCollision = 0;
            OnTouchStartEvent?.Invoke();
        }
    
        /// <summary>
        /// Requires touchedInteractable to be set; ClearTouchedInteractable is the null-checked
        /// entry point.
        /// </summary>
        public virtual void TouchEnd()
        {
            touchedInteractable.IsHovered = false;
            touchedInteractable.OnControllerHoverEnd(this);
            touchedInteractable.touchingInteractor = null;
            touchedInteractable = null;
            OnTouchEndEvent?.Invoke();
        }
    
        /// <summary>
        /// Detaches the object from any other controller before calling its OnGrab, and leaves the
        /// onBeforeRender subscription to the next Update.
        /// </summary>
        public virtual void Grab(BaseGrabbable i)
        {
            TriggerHapticPulse(250);
            grabbedBaseGrabbable = i;
    
            //Dettach from other hand
            if (i.interactor != null)
            {
                i.ReleaseFromInteractor();
            }
    
            //Hide controller model on grab
            if (hideOnGrab)
            {
                ToggleControllerVisibility(false);
            }
    
            i.OnGrab(this);
            OnGrab?.Invoke();
        }
    
        /// <summary>
        /// The onBeforeRender handler is removed before the reference is cleared, because removing
        /// it needs the held object. Zeroing the press times stops the positive grace window from
        /// grabbing again at once. The touch is then ended and the model shown.
        /// </summary>
        public virtual void Release()
        {
            TriggerHapticPulse(250);
            //Cleanup
            if(onBeforeRenderActive){
                onBeforeRenderActive = false;
                Application.onBeforeRender -= grabbedBaseGrabbable.GrabbedOnBeforeRender;
            }
            triggerDownTime = gripDownTime = 0;
            grabbedBaseGrabbable?.OnRelease();
            grabbedBaseGrabbable = null;
            ClearTouchedInteractable();
            ToggleControllerVisibility(true);
    
            OnRelease?.Invoke();
        }
        public virtual void ToggleControllerVisibility(bool visible)
        {
            // With hideOnGrab false this returns immediately, so the show call from Release does
            // nothing in that case.
            if (!hideOnGrab)
                return;
            if (renderModel == null)
            {
                Debug.LogWarning("SYLERIX_Steam_Controller: Cannot show/hide controller, renderModel is null.");
                return;
            }
            // Walks every Renderer under the render model, including inactive children only if
            // GetComponentsInChildren is told to, which it is not here.
            foreach (Renderer renderer in renderModel.GetComponentsInChildren<Renderer>()) { renderer.enabled = visible; }
            foreach (SkinnedMeshRenderer renderer in renderModel.GetComponentsInChildren<SkinnedMeshRenderer>()) { renderer.enabled = visible; }
        }
    }
}
