/*
 * Switches the player onto a desktop rig and off it again, as coroutines through the shared
 * PlayerRigActivator contract. Activation copies the previous rig's pose, shows the rig and hides
 * the local hands. It then points CurvedUI mouse input, and any world-space canvases that used the
 * old rig's camera, at the new rig's camera, and fades the view in. Deactivation only hides the
 * rig object. Both steps pass through a transitional activation state before setting the final
 * one.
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
    public class DesktopPlayerRigActivator : PlayerRigActivator
    {

        [SerializeField]
        private LocalPlayerHandsController _localHandsController;
        [SerializeField]
        public UnityEvent activated;
        [SerializeField]
        public UnityEvent deactivated;

        /// <summary>
        /// The body never yields a value, so every step runs on the first MoveNext; nothing happens
        /// until the caller starts or advances the enumerator.
        /// </summary>
        public override IEnumerator ActivateRig(SpacesPlayerRig rig, SpacesPlayerRig previousRig = null)
        {
            CurrentTargetRig = rig;
            _activationState = RigActivationState.Activating;
            
            // Set rig position to previous rig.
            if (previousRig != null)
            {
                rig.transform.position = previousRig.transform.position;
                rig.transform.rotation = previousRig.transform.rotation;
            }

            // Activate gameobject
            rig.gameObject.SetActive(true);

            _localHandsController.SetHideHandsForLocalPlayer(true);

            CurvedUIInputModule.ControlMethod = CurvedUIInputModule.CUIControlMethod.MOUSE;
            FindObjectOfType<CurvedUIInputModule>().EventCamera = rig.MainCamera;
            if (previousRig != null)
            {
                // Inactive canvases are included, so hidden menus also follow the new camera;
                // canvases bound to any other camera are left alone.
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

            rig.GetComponentInChildren<SYLERIX_ScreenFader>().FadeIn();

            _activationState = RigActivationState.Active;

            yield break;
        }

        public override IEnumerator DeactivateRig(SpacesPlayerRig rig)
        {
            CurrentTargetRig = rig;
            _activationState = RigActivationState.Deactivating;

            // Deactivate game object
            CurrentTargetRig.gameObject.SetActive(false);

            _activationState = RigActivationState.Inactive;

            yield break;
        }


    }
}
