/*
 * Adapts the pressable button to a UI Image on a Canvas. Colours and sprites go to Image
 * components, and the trigger box is sized from the RectTransform and the canvas scale. Mouse
 * input arrives through EventSystem pointer callbacks. Update holds the hover state every frame
 * while the pointer is over the button, and pressing or leaving starts the inherited spring-back.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;
namespace Pritatec
{
    public class VRUIButton : VRButton, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
    {

        public Image bgImage;        
        [FormerlySerializedAs("TouchBaseImage")] public Image touchSpriteImage;
        private bool isPointerOver = false;

        public UnityEvent onPointerEnter;
        public UnityEvent onPointerExit;

        /// <summary>
        /// Hides the base Start: it waits a frame and forces a canvas update so layout has set the
        /// rect sizes before base.Start calls the overridden SetupCollider.
        /// </summary>
        protected new IEnumerator Start()
        {
            yield return null;
            Canvas.ForceUpdateCanvases();
            base.Start();
        }

        protected override void OnEnable()
        {
            if (bgImage == null)
            {
                bgImage = GetComponent<Image>();
            }

            // A box still at the default unit size has not been set up, so it is sized here, ahead
            // of Start.
            if (boxCollider.size == Vector3.one)
            {
                SetupCollider();
            }

            InteractabilityChanged(Interactable);
        }

        private void Update()
        {
            // Runs every frame, so while the pointer stays over the button it is held at the hover
            // height even while a spring-back runs.
            if (IsInteractable && isPointerOver && !isClicked)
            {
                CurrentButtonHeight = mouseOverButtonHeightFactor * maxButtonHeight;
                ChangeTouchSpritePosition(CurrentButtonHeight);
                ToHightlighColorAndSprite();
            }
        }
        protected override void ToDefaultColorAndSprite()
        {
            bgImage.color = defaultColor;
            if (defaultSprite != null && useSpriteSwap)
            {
                touchSpriteImage.sprite = defaultSprite;
            }
        }
        protected override void ToClickedColorAndSprite()
        {
            bgImage.color = clickedColor;
            if (clickedSprite != null && useSpriteSwap)
            {
                touchSpriteImage.sprite = clickedSprite;
            }
        }
        protected override void ToHightlighColorAndSprite()
        {
            bgImage.color = highlightColor;

            if (defaultSprite != null && useSpriteSwap)
            {
                touchSpriteImage.sprite = defaultSprite;
            }
        }
        protected override void ToDisabledColorAndSprite()
        {
            bgImage.color = disabledColor;
            if (defaultSprite != null && useSpriteSwap)
            {
                touchSpriteImage.sprite = defaultSprite;
            }
        }

        protected override void InteractabilityChanged(bool value)
        {
            Interactable = value;
            // Hover is forgotten and any spring-back is stopped, so nothing overrides the new
            // state's height afterwards.
            isPointerOver = false;
            if (bgImage == null)
            {
                bgImage = GetComponent<Image>();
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
                touchSpriteTransform = touchSpriteImage.transform;
            }
            if (springBehaviourRoutine != null)
            {
                StopCoroutine(springBehaviourRoutine);
            }
            ChangeTouchSpritePosition(CurrentButtonHeight);
        }

        protected override void SetupCollider()
        {
            boxCollider.isTrigger = true;
            float canvasScale = 1f;
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                // Only depth and centre are multiplied by the inverse of the canvas z scale; width
                // and height come from the rect. With a canvas scale of 0.001 and maxButtonHeight
                // 0.1, the box is 300 deep and centred at z = -100.
                canvasScale = 1f / canvas.transform.localScale.z;
            }

            float colliderThickness = MinOverpressDistance + maxButtonHeight;
            colliderThickness *= canvasScale;
            boxCollider.center = new Vector3(0, 0, -maxButtonHeight * canvasScale);
            boxCollider.size = new Vector3(bgImage.rectTransform.rect.width, bgImage.rectTransform.rect.height, colliderThickness);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (!IsInteractable)
            {
                return;
            }

            Debug.Log("OnMouseDown " + name);
            // Pressing goes straight to height 0. The spring-back starts before HandleClick, and
            // only if none is running.
            CurrentButtonHeight = 0;
            ChangeTouchSpritePosition(CurrentButtonHeight);

            if (springBehaviourRoutine == null)
            {
                springBehaviourRoutine = StartCoroutine(SpringBehaviourRoutine());
            }
            HandleClick();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!IsInteractable)
            {
                return;
            }
            isPointerOver = true;
            // Dropping the handle lets the next OnPointerExit start a fresh spring-back.
            springBehaviourRoutine = null;
            onPointerEnter?.Invoke();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Cleared before the interactability check, so a disabled button keeps no stale hover
            // for Update.
            isPointerOver = false;
            if (!IsInteractable)
            {
                return;
            }
            if (springBehaviourRoutine == null)
            {
                springBehaviourRoutine = StartCoroutine(SpringBehaviourRoutine());
            }
            onPointerExit?.Invoke();
        }
    }
}
