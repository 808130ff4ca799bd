/*
 * Turns a sprite into a button that is pressed physically by a hand or index finger, or clicked
 * with the mouse. Hand colliders entering the trigger box in front of the sprite are registered.
 * Once per physics step, the distance of the nearest one from the button plane sets the button
 * height: the touch sprite follows it, the background colour tracks hover and press, and reaching
 * zero fires OnClick. When the last hand leaves, or after a mouse click, a coroutine springs the
 * height back to rest. Turning interactability off shows the disabled look and flattens the
 * button.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Pritatec
{

    [RequireComponent(typeof(BoxCollider))]
    public class VRButton : MonoBehaviour
    {
        #region Serialized Fields
#pragma warning disable 0108
        [Tooltip("Determines if the button can be interacted with.")]
        [SerializeField] [Header("General Settings")] protected bool Interactable = true;
#pragma warning restore 0108
        /// <summary>
        /// This is the resting height: CurrentButtonHeight is clamped between 0 and this value, and
        /// SetupCollider derives the trigger depth from it.
        /// </summary>
        [Tooltip("Resting distance of the sprite to touch towards the background sprite.")]
        [SerializeField] [Range(0.01f, 1f)] protected float maxButtonHeight = 0.1f;
        [SerializeField] [Tooltip("The VR Button takes the audiosource on this or its parent object and calls play when clicked.")] public bool playAudioSource = true;
        [Tooltip("The image that is being touched and moved by the finger.")]
        [SerializeField] private SpriteRenderer touchSpriteRenderer = null;

        [Tooltip("Determines whether to also use sprite swap or only color change for button visual feedback.")]
        [SerializeField] protected bool useSpriteSwap = false;

        [Tooltip("The sprite to be used when the button is not pressed.")]
        [SerializeField] protected Sprite defaultSprite = null;
        [SerializeField] [Tooltip("The sprite to be used when the button is pressed.")] protected Sprite clickedSprite = null;
        [Tooltip("The default color of the button.")]
        [SerializeField]
        [Header("Colors")]
        public Color defaultColor = Color.white;
        [Tooltip("The color of the button when it is highlighted.")]
        [SerializeField] public Color highlightColor = Color.white;
        [SerializeField] [Tooltip("The color of the button when it is clicked.")] public Color clickedColor = Color.white;
        [Tooltip("The color of the button when it is disabled.")]
        [SerializeField] public Color disabledColor = Color.white;
        [SerializeField] [Tooltip("Determines whether only index fingers can press the button.")] public bool indexFingerOnly = false;
        #endregion

        #region Events
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        [Header("Event")]
        [Tooltip("The event that will be invoked when the button is clicked.")]
        public ButtonClickedEvent OnClick = new ButtonClickedEvent();

        #endregion Events

        #region Public Properties
        public bool IsInteractable
        {
            get { return Interactable; }
            set { InteractabilityChanged(value); }
        }
        #endregion Public Properties


        private float currentButtonHeight;
        /// <summary>
        /// The setter clamps to [0, maxButtonHeight]. With a max of 0.1, setting 0.25 stores 0.1
        /// and setting -0.02 stores 0, so a finger pushed past the plane reads as fully pressed.
        /// </summary>
        protected float CurrentButtonHeight
        {
            get { return currentButtonHeight; }
            set
            {
                currentButtonHeight = Mathf.Clamp(value, 0, maxButtonHeight);
            }
        }
        /// <summary>
        /// This is the extra trigger depth that SetupCollider adds to maxButtonHeight: twice the
        /// height, but at least 0.1. A max of 0.03 gives 0.1; a max of 0.1 gives 0.2.
        /// </summary>
        protected float MinOverpressDistance
        {
            get
            {
                if (maxButtonHeight * 2 < 0.1f)
                {
                    return 0.1f;
                }
                return maxButtonHeight * 2;
            }
        }
        /// <summary>
        /// Holds the hand colliders currently pressing; the nearest one drives the height.
        /// </summary>
        private List<Collider> registeredColliders = new List<Collider>();

        protected bool isClicked = false;
        public bool IsClicked { get { return isClicked; } }
        /// <summary>
        /// This is the fraction of maxButtonHeight the button sinks to under the mouse: 0.5 with a
        /// height of 0.1 gives 0.05.
        /// </summary>
        public float mouseOverButtonHeightFactor = 0.5f;
        /// <summary>
        /// Cleared every FixedUpdate, so UpdateSpritePosition does its work at most once per
        /// physics step, however many colliders report OnTriggerStay.
        /// </summary>
        private bool positionUpdated = false;
        protected SpriteRenderer bgSprite;
        protected Transform touchSpriteTransform;
        protected BoxCollider boxCollider;
        protected AudioSource ownAS = null;
        /// <summary>
        /// Holds the handle of the running spring-back, or null. A new press uses it to stop the
        /// spring-back, and the handle stops a second one from being started.
        /// </summary>
        protected Coroutine springBehaviourRoutine;
        protected virtual void Awake()
        {
            bgSprite = GetComponent<SpriteRenderer>();
            if (touchSpriteRenderer != null)
            {
                touchSpriteTransform = touchSpriteRenderer.transform;
            }
            boxCollider = GetComponent<BoxCollider>();
            ownAS = GetComponentInParent<AudioSource>();
            CurrentButtonHeight = maxButtonHeight;
            if (defaultSprite == null || clickedSprite == null)
            {
                useSpriteSwap = false;
            }
        }


        protected virtual void Start()
        {
            SetupCollider();
        }

        protected virtual void OnEnable()
        {
            if (defaultSprite != null && useSpriteSwap)
            {
                touchSpriteRenderer.sprite = defaultSprite;
            }

            // Reapplying the current interactability on every enable restores the matching colour,
            // height and touch sprite position after OnDisable set the disabled look.
            InteractabilityChanged(Interactable);
        }

        protected virtual void OnDisable()
        {
            isClicked = false;
            // This also halts a spring-back midway; clearing the handle lets the next release
            // start a new one.
            StopAllCoroutines();
            springBehaviourRoutine = null;
            ToDisabledColorAndSprite();
        }

        protected virtual void FixedUpdate()
        {
            positionUpdated = false;
        }

        protected virtual void OnTriggerStay(Collider other)
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            if (!Interactable)
            {
                return;
            }
            if (indexFingerOnly ? !IsIndexFinger(other.transform) : !IsHand(other.transform))
            {
                return;
            }

            // A collider is registered only if it is farther from the plane than the current
            // height. A finger that arrives beside or behind the surface, or already below it, is
            // therefore ignored and cannot press.
            if (!registeredColliders.Contains(other))
            {
                if (CalculateShortestDistance(other) > CurrentButtonHeight)
                {
                    registeredColliders.Add(other);
                    positionUpdated = false;
                    // The new finger takes over from any running spring-back, so the two never
                    // move the height together.
                    if (springBehaviourRoutine != null)
                    {
                        StopCoroutine(springBehaviourRoutine);
                        springBehaviourRoutine = null;
                    }
                }
                else
                {
                    return;
                }

            }
            UpdateSpritePosition();
        }

        protected virtual void OnTriggerExit(Collider other)
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            if (!Interactable)
            {
                // A finger leaving meanwhile is still forgotten, so it cannot press when the
                // button becomes interactable again.
                registeredColliders.Remove(other);
                return;
            }

            if (!registeredColliders.Contains(other))
            {
                return;
            }

            registeredColliders.Remove(other);

            // The button is released only when the last registered collider leaves: the look and
            // click state reset, and the spring-back raises the height again.
            if (registeredColliders.Count == 0)
            {
                ToDefaultColorAndSprite();
                isClicked = false;

                if (springBehaviourRoutine != null)
                {
                    StopCoroutine(springBehaviourRoutine);
                }
                springBehaviourRoutine = StartCoroutine(SpringBehaviourRoutine());
            }
        }

        /// <summary>
        /// Walks up the parents until a tagged transform or the root is reached, so colliders on
        /// child objects of a tagged hand count.
        /// </summary>
        protected virtual bool IsHand(Transform obj)
        {
            if (obj.CompareTag(TagData.handTag))
            {
                return true;
            }
            return obj.transform.parent != null && IsHand(obj.transform.parent);
        }

        /// <summary>
        /// Uses the same parent walk as IsHand, but for the index-finger tag.
        /// </summary>
        protected virtual bool IsIndexFinger(Transform obj)
        {
            if (obj.CompareTag(TagData.indexFingerTag))
            {
                return true;
            }
            return obj.transform.parent != null && IsIndexFinger(obj.transform.parent);
        }

        protected virtual void SetupCollider()
        {
            boxCollider.isTrigger = true;
            // With maxButtonHeight 0.1, the box is 0.3 deep and centred at z = -0.1, so it spans
            // local z from -0.25 to 0.05. That covers the space in front of the sprite plus a
            // little behind it, so a finger pushing through stays inside.
            float colliderThickness = MinOverpressDistance + maxButtonHeight;
            boxCollider.center = new Vector3(0, 0, -maxButtonHeight);
            boxCollider.size = new Vector3(bgSprite.size.x, bgSprite.size.y, colliderThickness);
        }

        protected virtual void UpdateSpritePosition()
        {
            if (positionUpdated)
            {
                return;
            }
            // The nearest registered collider wins, so with two fingers the lower one sets the
            // height.
            float minDistance = float.PositiveInfinity;
            Collider closestCollider = null;

            foreach (Collider finger in registeredColliders)
            {
                float currentDistance = CalculateShortestDistance(finger);
                if (currentDistance < minDistance)
                {
                    minDistance = currentDistance;
                    closestCollider = finger;
                }
            }
            CurrentButtonHeight = minDistance;

            // isClicked latches at height 0 and clears only once the height climbs back to 10% of
            // maxButtonHeight. With 0.1 that is 0.01, so jitter near the surface does not click
            // again.
            if (CurrentButtonHeight == 0 && !isClicked)
            {
                HandleClick(closestCollider);
            }
            else if (CurrentButtonHeight >= 0.1f * maxButtonHeight)
            {
                // Between 10% and full height the button is highlighted; at full height it shows
                // its default look.
                if (CurrentButtonHeight < maxButtonHeight)
                {
                    ToHightlighColorAndSprite();
                }
                else
                {
                    ToDefaultColorAndSprite();
                }
                isClicked = false;
            }

            ChangeTouchSpritePosition(CurrentButtonHeight);
            positionUpdated = true;
        }

        protected virtual void ToDefaultColorAndSprite()
        {
            bgSprite.color = defaultColor;
            if (defaultSprite != null && useSpriteSwap)
            {
                touchSpriteRenderer.sprite = defaultSprite;
            }
        }
        protected virtual void ToClickedColorAndSprite()
        {
            bgSprite.color = clickedColor;
            if (clickedSprite != null && useSpriteSwap)
            {
                touchSpriteRenderer.sprite = clickedSprite;
            }
        }
        protected virtual void ToHightlighColorAndSprite()
        {
            bgSprite.color = highlightColor;
            if (defaultSprite != null && useSpriteSwap)
            {
                touchSpriteRenderer.sprite = defaultSprite;
            }
        }
        protected virtual void ToDisabledColorAndSprite()
        {
            bgSprite.color = disabledColor;
            if (defaultSprite != null && useSpriteSwap)
            {
                touchSpriteRenderer.sprite = defaultSprite;
            }
        }

        protected virtual float CalculateShortestDistance(Collider fingerTipColl)
        {
            // The normal is -forward, so distances are positive in front of the sprite and
            // negative once a finger passes behind it.
            Plane plane = new Plane(-transform.forward, transform.position);
            Vector3 fingerCenter = fingerTipColl.bounds.center;
            // The finger point measured is the one nearest to the projection of its bounds centre
            // onto the plane. A projection lying inside the collider gives a distance of 0.
            Vector3 pointOnPlane = plane.ClosestPointOnPlane(fingerCenter);
            Vector3 collPoint = fingerTipColl.ClosestPoint(pointOnPlane);
            return plane.GetDistanceToPoint(collPoint);
        }

        protected virtual void HandleClick(Collider fingerColl)
        {
            // The haptic pulse needs a SYLERIX_Controller on the collider or its parents; the
            // click happens either way.
            SYLERIX_Controller controller = fingerColl.GetComponentInParent<SYLERIX_Controller>();
            if (controller != null)
            {
                controller.TriggerHapticPulse(1000, 0.1f);
            }
            HandleClick();
        }
        protected virtual void HandleClick()
        {
            isClicked = true;
            ToClickedColorAndSprite();
            // Sound needs an audio source on this object or a parent, with a clip and
            // playAudioSource set. OnClick is invoked regardless.
            if (ownAS != null && ownAS.clip != null && playAudioSource)
            {
                ownAS.Play();
            }
            OnClick?.Invoke();
        }

        protected virtual void ChangeTouchSpritePosition(float distanceFromBG)
        {
            if (touchSpriteTransform == null)
            {
                return;
            }
            Vector3 pos = touchSpriteTransform.localPosition;
            // The distance, capped at 1, is divided by the sprite's world z scale: 0.05 with a
            // scale of 0.5 gives z = -0.1. A zero or negative scale leaves z unchanged.
            if (touchSpriteTransform.lossyScale.z > 0)
            {
                pos.z = -Mathf.Clamp01(distanceFromBG) / touchSpriteTransform.lossyScale.z;
            }
            touchSpriteTransform.localPosition = pos;
        }

        protected virtual void InteractabilityChanged(bool value)
        {
            Interactable = value;
            // The renderer is fetched if it is not yet cached, so this also works when called
            // before Awake.
            if (bgSprite == null)
            {
                bgSprite = GetComponent<SpriteRenderer>();
            }
            if (Interactable)
            {
                ToDefaultColorAndSprite();
                CurrentButtonHeight = maxButtonHeight;
            }
            else
            {
                isClicked = false;
                ToDisabledColorAndSprite();
                CurrentButtonHeight = 0;
            }
            if (touchSpriteTransform == null)
            {
                touchSpriteTransform = touchSpriteRenderer.transform;
            }
            ChangeTouchSpritePosition(CurrentButtonHeight);
        }

        protected virtual IEnumerator SpringBehaviourRoutine()
        {
            // Each frame adds maxButtonHeight × deltaTime × 2π, so rising from 0 takes about 0.16
            // s whatever the height. At 60 fps each step is roughly 10% of maxButtonHeight.
            while (CurrentButtonHeight < maxButtonHeight)
            {
                CurrentButtonHeight += maxButtonHeight * Time.deltaTime * 2 * Mathf.PI;
                ChangeTouchSpritePosition(CurrentButtonHeight);
                yield return null;
            }

            // Reaching full height ends the press: default look, click cleared, and the handle
            // nulled so a later spring-back can start.
            ToDefaultColorAndSprite();
            isClicked = false;

            springBehaviourRoutine = null;
        }

        public void OnMouseDown()
        {
            if (UIhit())
            {
                return;
            }
            if (!Interactable)
            {
                return;
            }

            Debug.Log("OnMouseDown " + name);
            currentButtonHeight = 0;
            ChangeTouchSpritePosition(CurrentButtonHeight);
            HandleClick();

            // Checked again because an OnClick listener may have made the button non-interactable,
            // in which case no spring-back starts.
            if (!Interactable)
            {
                return;
            }
            // StartCoroutine needs an active object, and a spring-back already running is left to
            // finish.
            if (springBehaviourRoutine == null && gameObject.activeInHierarchy)
            {
                springBehaviourRoutine = StartCoroutine(SpringBehaviourRoutine());
            }
        }

        public void OnMouseOver()
        {
            // When UI covers the button, hovering is treated as leaving it.
            if (UIhit())
            {
                OnMouseExit();
            }
            if (!Interactable)
            {
                return;
            }
            // While clicked, hovering does not lower the button, so a click springs back fully
            // before hovering sinks it to mouseOverButtonHeightFactor.
            if (!isClicked && !UIhit())
            {
                CurrentButtonHeight = mouseOverButtonHeightFactor * maxButtonHeight;
                ChangeTouchSpritePosition(CurrentButtonHeight);
                ToHightlighColorAndSprite();
            }
        }

        public void OnMouseExit()
        {
            if (!Interactable)
            {
                return;
            }
            if (springBehaviourRoutine == null)
            {
                springBehaviourRoutine = StartCoroutine(SpringBehaviourRoutine());
            }
        }

        /// <summary>
        /// Raycasts the mouse position against every UI raycaster of the current event system. Any
        /// hit counts, and when there is no event system nothing counts.
        /// </summary>
        protected virtual bool UIhit()
        {
            //PointerEventData uses position in screen space (pixels)
            PointerEventData pointerData = new PointerEventData(EventSystem.current);
            pointerData.position = Input.mousePosition;
            var results = new List<RaycastResult>();
            if (EventSystem.current != null)
            {
                EventSystem.current.RaycastAll(pointerData, results);
            }
            else
            {
                return false;
            }

            return results.Count > 0;
        }
    }
}
