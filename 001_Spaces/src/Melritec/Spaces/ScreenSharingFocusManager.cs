/*
 * Keeps the FocusManager type for screen-sharing objects but overrides the lifecycle, hover and
 * focus hooks with empty bodies. None of them call the base class, so the base hover and focus
 * behaviour does not run. Awake only fills in the interactable reference from the same GameObject
 * when none was assigned in the inspector.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Pritatec;

namespace Melritec.Spaces
{
    /// <summary>
    /// Handles how hovering and interacting with screensharing interactable are done
    /// </summary>
    public class ScreenSharingFocusManager : FocusManager
    {
        // the actual focus value
        public bool isFocusActive;

        protected override void Awake()
        {
            if (interactable == null)
                interactable = gameObject.GetComponent<Interactable>();
        }

        protected override void Start()
        {
        }

        protected override void OnDestroy()
        {
        }

        protected override void Update()
        {
        }

        public override void OnHover(SYLERIX_Controller controller, Interactable interactable)
        {
        }

        public override void OnNoHover(SYLERIX_Controller controller, Interactable interactable)
        {
        }

        protected override void DisableHover()
        {
        }

        public override void ActivateFocus()
        {
        }

        public override void ResetFocus()
        {
        }
    }
}
