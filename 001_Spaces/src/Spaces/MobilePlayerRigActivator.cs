/*
 * Switches the player onto a mobile rig and back off, in the same sequence as the desktop
 * activator: copy the previous rig's pose, show the rig, hide the local hands, move CurvedUI mouse
 * input and world-space canvases from the old camera to the new one, and fade in. It also turns
 * off Unity's touch-to-mouse simulation while this rig is active and turns it back on when the rig
 * is deactivated.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Pritatec;
using Cursor = UnityEngine.Cursor;
using System.Linq;

namespace Spaces
{
    public class MobilePlayerRigActivator : PlayerRigActivator
    {
        [SerializeField] private LocalPlayerHandsController _localHandsController;

        public UnityEvent activated;
        public UnityEvent deactivated;

        /// <summary>
        /// The body never yields a value, so the whole activation runs on the first MoveNext.
        /// </summary>
        public override IEnumerator ActivateRig(SpacesPlayerRig rig, SpacesPlayerRig previousRig = null)
        {
            CurrentTargetRig = rig;
            _activationState = RigActivationState.Activating;
        
            // From here on, touches stop producing mouse events. DeactivateRig turns this back on,
            // so activation and deactivation must stay paired or mouse simulation stays off.
            Input.simulateMouseWithTouches = false;
            
            // Set rig position to previous rig.
            if (previousRig != null)
            {
                CurrentTargetRig.transform.position = previousRig.transform.position;
                CurrentTargetRig.transform.rotation = previousRig.transform.rotation;
            }

            // Activate gameobject
            CurrentTargetRig.gameObject.SetActive(true);

            _localHandsController.SetHideHandsForLocalPlayer(true);

            CurvedUIInputModule.ControlMethod = CurvedUIInputModule.CUIControlMethod.MOUSE;
            FindObjectOfType<CurvedUIInputModule>().EventCamera = rig.MainCamera;
            if (previousRig != null)
            {
                foreach (Canvas c in FindObjectsOfType<Canvas>(true)
                        .Where(c => c.renderMode == RenderMode.WorldSpace))
                {
                    if (c.worldCamera == previousRig.MainCamera)
                    {
                        c.worldCamera = rig.MainCamera;
                    }
                }
            }

            rig.MainCamera.fieldOfView = 60;

            CurrentTargetRig.GetComponentInChildren<SYLERIX_ScreenFader>().FadeIn();

            _activationState = RigActivationState.Active;

            yield break;
        }

        public override IEnumerator DeactivateRig(SpacesPlayerRig rig)
        {
            CurrentTargetRig = rig;
            _activationState = RigActivationState.Deactivating;

            // Deactivate game object
            CurrentTargetRig.gameObject.SetActive(false);

            Input.simulateMouseWithTouches = true;

            _activationState = RigActivationState.Inactive;

            yield break;
        }

    }
}
