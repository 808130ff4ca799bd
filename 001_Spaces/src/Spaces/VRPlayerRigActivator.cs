/*
 * Coroutine activator for the VR rig. Activation starts Unity's XR loader and subsystems, places
 * the new rig where the previous one stood, shows the local hands, points CurvedUI input and
 * world-space canvases at the new camera, and fades the screen in. Deactivation stops XR and hides
 * the rig. The base-class activation state allows only Inactive, then Activating, then Active, and
 * Active, then Deactivating, then Inactive; a call made in the wrong state logs an error and
 * stops.
 */
using Pritatec;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR.Management;

namespace Spaces
{
    public class VRPlayerRigActivator : PlayerRigActivator
    {
        [SerializeField] private LocalPlayerHandsController _localHandsController;
        public UnityEvent activated;
        public UnityEvent deactivated;

        private enum XRInitStatus
        {
            None,
            Initializing,
            Failed,
            Success,
        }
        
        /// <summary>
        /// Outcome of the last XR start attempt; it stays None until an attempt is made.
        /// </summary>
        private XRInitStatus xRInitStatus = XRInitStatus.None;

        public override IEnumerator ActivateRig(SpacesPlayerRig rig, SpacesPlayerRig previousRig = null)
        {
            // This is set before the state check, so it changes even when the request is then
            // refused.
            CurrentTargetRig = rig;
            if (_activationState != RigActivationState.Inactive)
            {
                Debug.LogError("Rig can only be activated, when it is inactive.", this);
                yield break;
            }

            if (XRGeneralSettings.Instance == null)
            {
                UnityEngine.Debug.LogError("XRGeneralSetting instance not found! -- Please check XR Plugin settings!", this);
                yield break;
            }

            _activationState = RigActivationState.Activating;

            xRInitStatus = XRInitStatus.Initializing;
            Debug.Log("Initializing XR Loader...");

            if (XRGeneralSettings.Instance == null)
            {
                Debug.LogError("XRGeneralSetting instance not found! -- Please check XR Plugin settings!");
                xRInitStatus = XRInitStatus.Failed;
            }
            else
            {
                // InitializeLoader is a coroutine; yielding it waits until loading has been tried,
                // and a null activeLoader afterwards means no loader started.
                yield return XRGeneralSettings.Instance.Manager.InitializeLoader();
                if (XRGeneralSettings.Instance.Manager.activeLoader == null)
                {
                    Debug.LogError("Initializing XR Failed. Check Editor or Player log for details.");
                    xRInitStatus = XRInitStatus.Failed;
                }
                else
                {
                    Debug.Log("Starting XR Subsystems...");
                    XRGeneralSettings.Instance.Manager.StartSubsystems();
                    xRInitStatus = XRInitStatus.Success;
                }
            }

            // Execution reaches this point whether or not XR started, because a failure is only
            // logged and recorded. Copying the previous rig's pose keeps the player in place
            // across the switch.
            if (previousRig != null)
            {
                CurrentTargetRig.transform.position = previousRig.transform.position;
                CurrentTargetRig.transform.rotation = previousRig.transform.rotation;
            }

            CurrentTargetRig.gameObject.SetActive(true);

            _localHandsController.SetHideHandsForLocalPlayer(false);

            // CurvedUI input switches to ray control driven by the new rig's camera; with no
            // CurvedUIInputModule in the scene, setting EventCamera throws.
            CurvedUIInputModule.ControlMethod = CurvedUIInputModule.CUIControlMethod.CUSTOM_RAY;
            GameObject.FindObjectOfType<CurvedUIInputModule>().EventCamera = rig.MainCamera;

            // The true argument also returns inactive canvases, so hidden world-space panels bound
            // to the old camera are retargeted too.
            if (previousRig != null)
            {
                // Canvases use the previous MainCamera
                // Update them to use the new one
                var canvases = GameObject.FindObjectsOfType<Canvas>(true)
                    .Where(c => c.renderMode == RenderMode.WorldSpace);
                foreach (var canvas in canvases)
                {
                    if (canvas.worldCamera == previousRig.MainCamera)
                    {
                        canvas.worldCamera = rig.MainCamera;
                    }
                }
            }

            // Fading in needs a SYLERIX_ScreenFader under the rig. Without one, this line throws
            // and the state is left at Activating.
            CurrentTargetRig.GetComponentInChildren<SYLERIX_ScreenFader>().FadeIn();

            _activationState = RigActivationState.Active;
        }

        public override IEnumerator DeactivateRig(SpacesPlayerRig rig)
        {
            CurrentTargetRig = rig;
            if (_activationState != RigActivationState.Active)
            {
                Debug.LogError("Rig can only be deactivated, when it is active.", this);
                yield break;
            }

            _activationState = RigActivationState.Deactivating;

            Debug.Log("Stopping VR...");

            // Subsystems stop before the loader is deinitialized, which undoes activation in
            // reverse order.
            XRGeneralSettings.Instance.Manager.StopSubsystems();
            XRGeneralSettings.Instance.Manager.DeinitializeLoader();

            Debug.Log("VR stopped");

            CurrentTargetRig.gameObject.SetActive(false);

            _activationState = RigActivationState.Inactive;
            // The coroutine finishes in its first step, so the manager's yield on it returns at
            // once.
            yield break;
        }

        /// <summary>
        /// Runs the same XR start sequence as ActivateRig without touching a rig or the activation
        /// state; unlike ActivateRig, it stops as soon as a step fails.
        /// </summary>
        public IEnumerator StartXRCoroutine()
        {
            Debug.Log("Initializing XR Loader...");

            if (XRGeneralSettings.Instance == null)
            {
                Debug.LogError("XRGeneralSetting instance not found! -- Please check XR Plugin settings!");
                xRInitStatus = XRInitStatus.Failed;
                yield break;
            }

            yield return XRGeneralSettings.Instance.Manager.InitializeLoader();
            if (XRGeneralSettings.Instance.Manager.activeLoader == null)
            {
                Debug.LogError("Initializing XR Failed. Check Editor or Player log for details.");
                xRInitStatus = XRInitStatus.Failed;
                yield break;
            }
            else
            {
                Debug.Log("Starting XR Subsystems...");
                XRGeneralSettings.Instance.Manager.StartSubsystems();
                xRInitStatus = XRInitStatus.Success;
            }
        }
    }
}
