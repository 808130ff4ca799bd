/*
 * Scene singleton that holds the VR, desktop and mobile rigs with their optional activators, and
 * on Start picks one to activate. A configured start rig wins; otherwise ActivateRigAuto picks VR
 * when an XR device is active and desktop otherwise, so the mobile rig is reached only when named
 * explicitly. Switching, state and the current rig come from SpacesRigManagerBase, which asks
 * GetActivator for the component that performs each transition. Other scripts can yield on the
 * static wait coroutines until the singleton or its first rig exists.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.SceneManagement;
using UnityEngine.XR;

namespace Spaces
{
    /// <summary>
    /// The very low execution order lets Awake set Instance before scripts with a higher order run
    /// theirs.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public class SpacesRigManager : SpacesRigManagerBase
    {
        public static SpacesRigManager Instance { get; private set; }

        /// <summary>
        /// The as cast gives null when the rig assigned to the slot is not of the expected subtype.
        /// </summary>
        public SpacesVRPlayerRig VRRig { get { return _vrRig.Rig as SpacesVRPlayerRig; } }
        public SpacesDesktopPlayerRig DesktopRig { get { return _desktopRig.Rig as SpacesDesktopPlayerRig; } }
        public SpacesMobilePlayerRig MobileRig { get { return _mobileRig.Rig as SpacesMobilePlayerRig; } }

        [Tooltip("Changes rig when scene starts. See: Start Rig")]
        [SerializeField] private bool _activateRigOnStart = true;

        [Serializable]
        private struct RigInfo
        {
            [SerializeField] private SpacesPlayerRig _rig;
            [Tooltip("(optional) Handles custom activation logic. If no activator is assigned, the object is simply activated / deactivated.")]
            [SerializeField] private PlayerRigActivator _customActivator;

            public SpacesPlayerRig Rig { get { return _rig; } }
            public PlayerRigActivator CustomActivator { get { return _customActivator; } }
        }

        [SerializeField] RigInfo _vrRig;
        [SerializeField] RigInfo _desktopRig;
        [SerializeField] RigInfo _mobileRig;

        [Tooltip("Rig which will be activated when ActivateRigOnStart is true. If set to none, rig will be chosen automatically.")]
        [SerializeField] private SpacesPlayerRig _startRig;

        protected virtual void Awake()
        {
            Debug.LogFormat($" ### RigManager Awake", Color.blue);
            // A second manager logs an error and leaves the first one registered as Instance.
            if (Instance != null)
            {
                Debug.LogError($"Multiple singleton istances of type {nameof(SpacesRigManager)} detected. Make sure there is only one instance.", this);
                return;
            }

            Instance = this;
        }

        protected virtual void Start()
        {
            Debug.LogFormat($"<color=#8ac8ff>### RigManager Start</color>", Color.blue);
            if (_activateRigOnStart)
            {
                if(_startRig != null)
                {
                    ActivateRig(_startRig);
                }
                else
                {
                    ActivateRigAuto();
                }
            }
        }

        protected virtual void OnDestroy()
        {
            // Clears the reference only when this object owns it, so destroying a rejected
            // duplicate does not unregister the live instance.
            if (Instance == this)
                Instance = null;
        }

        public RigChangeOperation ActivateRigAuto()
        {
            Debug.LogFormat($"<color=#8ac8ff>### RigManager Activating automatic player rig</color>");
            if (XRSettings.isDeviceActive)
                return ActivateRig(VRRig);
            else
                return ActivateRig(DesktopRig);
        }

        public void ActivateVRRig()
        {
            // Refuses while a change is underway and does nothing when VR is already current, so
            // repeated calls do not restart the VR rig.
            if (CurrentState != State.Idle)
            {
                Debug.LogError("Cannot activate rig. Activation already in progress");
                return;
            }

            if (CurrentRigType == SpacesPlayerRigType.VR) // already VR rig
            {
                return;
            }

            ActivateRig(VRRig);
        }

        /// <summary>
        /// Returns the activator object responsible for given player rig.
        /// </summary>
        public override PlayerRig.IPlayerRigActivator GetActivator(SpacesPlayerRig rig)
        {
            if (rig == null)
                return null;
            
            // Rigs are matched by reference against the three slots. An unknown rig, or a slot
            // with no activator assigned, gives null.
            if(rig == _vrRig.Rig)
                return _vrRig.CustomActivator;

            if(rig == _desktopRig.Rig)
                return _desktopRig.CustomActivator;

            if (rig == _mobileRig.Rig)
                return _mobileRig.CustomActivator;

            return null;
        }

        public static IEnumerator WaitUntilInitializedCoroutine()
        {
            while (Instance == null)
                yield return null;
        }

        public static IEnumerator WaitUntilRigInitializedCoroutine()
        {
            // Polls once per frame until both the singleton and its current rig exist.
            while (Instance == null || Instance.CurrentRig == null)
                yield return null;
        }
    }
}
