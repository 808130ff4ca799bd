/*
 * A button that slides along an axis between a rest position and a pressed position pressDepth
 * further along. A hand or index-finger collider entering its trigger becomes touchingGO, and each
 * Update moves the button to that object's position on the axis, clamped between the ends; a mouse
 * click instead jumps it straight to the end. CheckForPressedState turns the position into the
 * pressed state, whose setter raises OnButtonPressed or OnButtonReleased. SpringRoutine returns
 * the button to rest when the touch ends. With lockAtPressedState set, a press holds the button
 * down until ReleaseFromLockedState is called.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
    /// <summary>
    /// Button class
    /// </summary>
    public class Pressable : Interactable
    {
        /// <summary>
        /// depth the button can be pressed in.
        /// </summary>
        [Range(0f, 10f)]
        [SerializeField, Tooltip("The depth the button can be pressed in.")]
        private float pressDepth;

        /// <summary>
        /// The direction in this objects' space to translate on.
        /// </summary>
        [SerializeField, Tooltip("The direction in this objects' space to translate on.")]
        private Vector3 pressAxis = Vector3.forward;

        /// <summary>
        /// When set, only colliders tagged as index fingers press the button; otherwise hand
        /// colliders can press it too.
        /// </summary>
        [SerializeField] private bool onlyUseIndexFinger;

        [SerializeField] private bool lockAtPressedState;
        
        /// <summary>
        /// Colliders on layers whose bit is not set in this mask are ignored on enter and exit;
        /// layer 8, for example, needs bit 256.
        /// </summary>
        public LayerMask layerMask;

        /// <summary>
        /// Unit press direction in the parent's space, filled by SetProperties; the start and end
        /// below are parent-space positions too.
        /// </summary>
        private Vector3 localPressDirection = Vector3.zero;
        private Vector3 localStartPos = Vector3.zero;
        private Vector3 localEndPos = Vector3.zero;
        /// <summary>
        /// Axis offset between button and finger at touch time, which keeps the button from jumping
        /// to the finger's position.
        /// </summary>
        private Vector3 localOffsetOnPressDirection = Vector3.zero;

        /// <summary>
        /// is set to true if the button is stuck at the pressed down position
        /// </summary>
        private bool buttonIsLockedOnPressedState = false;

        public bool ButtonIsLockedOnPressedState => buttonIsLockedOnPressedState;
        /// <summary>
        /// The object driving the button; while it is null, Update leaves the position alone.
        /// </summary>
        private GameObject touchingGO;
        private Coroutine springRoutine;

        private bool isButtonPressed = false;
        [Space]
        public UnityEvent OnButtonPressed;
        public UnityEvent OnButtonReleased;

        public Vector3 LocalStartPos => localStartPos;
        public Vector3 LocalEndPos => localEndPos;

        /// <summary>
        /// get or set the button pressed state. OnButtonPressed or OnButtonReleased are invoked when button state changes.
        /// </summary>
        public bool IsButtonPressed
        {
            get
            {
                return isButtonPressed;
            }
            set
            {
                // Writing the same value again does nothing, so each event fires only on a real
                // change.
                if(isButtonPressed == value)
                {
                    return;
                }

                isButtonPressed = value;

                if(isButtonPressed)
                {
                    Debug.Log("Button Pressed", this);
                    OnButtonPressed?.Invoke();
                }
                else
                {
                    Debug.Log("Button Released", this);
                    OnButtonReleased?.Invoke();
                }
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // Captures the current local position as the rest position, so the button must be at
            // rest when Awake runs.
            SetProperties();
        }

        protected void Update()
        {
            BehaviourOnTouch();
        }

        protected void OnDisable()
        {
            // Returns to rest and drops the touch, but leaves the pressed state and its events as
            // they are.
            transform.localPosition = localStartPos;

            if(springRoutine != null)
            {
                StopCoroutine(springRoutine);
                springRoutine = null;
            }
            
            touchingGO = null;
        }

        protected void OnTriggerEnter(Collider other)
        {
            if(touchingGO != null && IsInteractable)
            {
                return;
            }

            if(buttonIsLockedOnPressedState)
            {
                return;
            }

            var layer = other.gameObject.layer;
            if ((layerMask.value & (1 << layer)) == 0)
                return;

            if(onlyUseIndexFinger)
            {
                if (other.CompareTag(TagData.indexFingerTag))
                {
                    OnButtonTouched(other.gameObject, other.ClosestPoint(transform.position));
                }
            }
            else if(other.CompareTag(TagData.handTag) || other.CompareTag(TagData.indexFingerTag))
            {
                OnButtonTouched(other.gameObject, other.ClosestPoint(transform.position));
            }
        }

        protected void OnTriggerExit(Collider other)
        {
            if(touchingGO == null)
            {
                return;
            }

            if(buttonIsLockedOnPressedState)
            {
                return;
            }

            var layer = other.gameObject.layer;
            if ((layerMask.value & (1 << layer)) == 0)
                return;

            // Only the object that took over the button can end the touch and start the spring.
            if(other.gameObject == touchingGO)
            {
                touchingGO = null;
                OnTouchExited();
            }
        }

        protected void OnMouseDown()
        {
            if(IsInteractable && !buttonIsLockedOnPressedState)
            {
                if(touchingInteractor != null)
                {
                    touchingGO = touchingInteractor.gameObject;
                }

                if(springRoutine != null)
                {
                    StopCoroutine(springRoutine);
                }

                // A mouse click skips the travel and lands on the end, so the button is pressed at
                // once.
                transform.localPosition = localEndPos;
                IsButtonPressed = true;

                if(audioSource != null)
                {
                    audioSource.Play();
                }

                if(lockAtPressedState)
                {
                    buttonIsLockedOnPressedState = true;
                    IsInteractable = false;
                }
            }
        }

        protected void OnMouseUp()
        {
            if(IsInteractable)
            {
                if(ButtonIsLockedOnPressedState)
                {
                    return;
                }

                if(springRoutine != null)
                {
                    StopCoroutine(springRoutine);
                }
                
                // As the spring moves the button away from the end, CheckForPressedState releases
                // it.
                springRoutine = StartCoroutine(SpringRoutine());
                touchingGO = null;
            }
        }
        
        /// <summary>
        /// recalculates positional values
        /// </summary>
        [ContextMenu("Reset Press Axis and Depth")]
        public void SetProperties()
        {
            // pressAxis is given in the button's own space and is converted to parent space
            // through world space; a forward axis on a button turned 90 degrees about Y in its
            // parent becomes the parent's right.
            localPressDirection = transform.parent.InverseTransformDirection(transform.TransformDirection(pressAxis)).normalized;
            localStartPos = transform.localPosition;
            // Example: start (0,0,0), direction (0,0,1) and depth 0.02 give an end at (0,0,0.02).
            localEndPos = localStartPos + localPressDirection * pressDepth;
        }

        protected void OnButtonTouched(GameObject objectOnTouch, Vector3 closestPointOnColl)
        {
            if(springRoutine != null)
            {
                StopCoroutine(springRoutine);
            }

            var localObjectToCollider = transform.localPosition  - transform.parent.InverseTransformPoint(closestPointOnColl);

            // Takes the touch only when the contact point lies on the side opposite the press
            // direction, so the finger pushes the button in; a touch from behind leaves touchingGO
            // unchanged.
            if(Vector3.Dot(localPressDirection, (localObjectToCollider).normalized) > 0)
            {
                touchingGO = objectOnTouch;
            }

            if(touchingGO != null)
            {
                // This offset along the axis is added in GetTargetPositionOnAxis, so the target
                // starts where the button already is.
                localOffsetOnPressDirection = Vector3.Project(transform.localPosition - transform.parent.InverseTransformPoint(touchingGO.transform.position), localPressDirection);
            }
            else
            {
                springRoutine = StartCoroutine(SpringRoutine());
            }
        }

        protected void BehaviourOnTouch()
        {
            if (touchingGO == null || buttonIsLockedOnPressedState)
            {
                return;
            }

            if (touchingInteractor == null)
            {
                return;
            }

            // Objects under a mouse controller are skipped here, because the mouse presses through
            // OnMouseDown and OnMouseUp.
            if (touchingGO?.GetComponentInParent<SYLERIX_Mouse_Controller>())
            {
                return;
            }

            // A button made non-interactable while it is touched lets go and springs back.
            if(!IsInteractable)
            {
                touchingGO = null;
                OnTouchExited();
                return;
            }

            var targetpos = GetTargetPositionOnAxis();

            // Target positions past the end are snapped to the end, and those behind the start to
            // the start, which keeps the button between start and end.
            if (Vector3.Dot(targetpos - localStartPos, localPressDirection) > pressDepth)
            {
                transform.localPosition = localEndPos;
            }
            else if (Vector3.Distance(targetpos, localEndPos) > pressDepth)
            {
                transform.localPosition = localStartPos;
            }
            else
            {
                transform.localPosition = targetpos;
            }

            CheckForPressedState();
        }

        /// <summary>
        /// Keeps the part of the rest position that lies across the axis and replaces its part
        /// along the axis with the finger's position plus the offset; touchingGO must not be null.
        /// Example: start (0.1,0,0), axis (0,0,1), finger at z 0.05 and offset z -0.05 give
        /// (0.1,0,0), the start itself.
        /// </summary>
        public Vector3 GetTargetPositionOnAxis()
        {
            return Vector3.Project(transform.parent.InverseTransformPoint(touchingGO.transform.position), localPressDirection) 
                + localOffsetOnPressDirection
                - Vector3.Project(localStartPos, localPressDirection)
                + localStartPos;
        }
        
        /// <summary>
        /// Pressing and releasing use different margins so the state does not flicker around one
        /// point: with pressDepth 0.02 the button presses within 0.001 of the end and releases
        /// beyond 0.003.
        /// </summary>
        protected void CheckForPressedState()
        {
            var distanceToEnd = Vector3.Distance(transform.localPosition, localEndPos);

            if (IsButtonPressed)
            {
                if (distanceToEnd / pressDepth > 0.15f)
                {
                    IsButtonPressed = false;
                    touchingGO?.GetComponentInParent<SYLERIX_Controller>()?.TriggerHapticPulse(2500, 0f);
                }
            }
            else
            {
                if (distanceToEnd / pressDepth <= 0.05f)
                {
                    IsButtonPressed = true;
                    if (touchingGO != null)
                    {
                        // Only a press by a touching object locks the button; the spring passing
                        // the end does not.
                        buttonIsLockedOnPressedState = lockAtPressedState;
                    }
                    touchingGO?.GetComponentInParent<SYLERIX_Controller>()?.TriggerHapticPulse(2500, 0f);
                    if (audioSource != null)
                    {
                        audioSource.Play();
                    }
                    if (buttonIsLockedOnPressedState)
                    {
                        // Drops the touch so the finger no longer drives a locked button.
                        touchingGO = null;
                    }
                }
            }
        }

        public void ReleaseFromLockedState()
        {
            if(!buttonIsLockedOnPressedState)
            {
                return;
            }

            buttonIsLockedOnPressedState = false;
            // Makes the button interactable again, and the spring moves it back so that
            // CheckForPressedState raises the release.
            IsInteractable = true;

            if(springRoutine != null)
            {
                StopCoroutine(springRoutine);
            }
            springRoutine = StartCoroutine(SpringRoutine());
        }

        public void LockInPressedState()
        {
            buttonIsLockedOnPressedState = true;
            IsInteractable = false;

            transform.localPosition = localEndPos;
            // Raises OnButtonPressed only if the button was not already pressed.
            IsButtonPressed = true;
        }

        private void OnTouchExited()
        {
            if(!buttonIsLockedOnPressedState)
            {
                springRoutine = StartCoroutine(SpringRoutine());
            }
        }

        /// <summary>
        /// t rises by 3 per second, so the return takes about a third of a second. Lerping from the
        /// current position each frame eases the motion, and checking every frame fires the release
        /// on the way; the last line snaps exactly to rest.
        /// </summary>
        private System.Collections.IEnumerator SpringRoutine()
        {
            float t = 0f;
            while(t <= 1f)
            {
                t += Time.deltaTime * 3f;
                transform.localPosition = Vector3.Lerp(transform.localPosition, localStartPos, t);

                CheckForPressedState();

                yield return null;
            }

            transform.localPosition = localStartPos;
        }
    }
}
