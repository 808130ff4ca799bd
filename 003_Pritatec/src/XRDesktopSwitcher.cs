/*
 * Switches the local player between a desktop rig and a VR rig, starting and stopping the XR
 * loader through XR Management. The chosen mode is saved in PlayerPrefs and restored on the next
 * launch. The first launch follows initializeXrOnStartup instead. Either way XR starts only if an
 * XR device is active. Each switch places the newly active rig at the previous rig's position,
 * moves the AudioListener between the two heads and raises a UnityEvent once the coroutine has
 * run.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.XR;
using UnityEngine.XR.Management;
using UnityEngine.Events;

namespace Pritatec
{
    public class XRDesktopSwitcher : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; a later duplicate removes only its own component, not
        /// its GameObject.
        /// </summary>
        private static XRDesktopSwitcher? instance;

        [Header("Default Mode")]
        [Tooltip("If true, the application starts in XR mode. Otherwise, it starts in Desktop mode.")]
        public bool initializeXrOnStartup;

        [Header("Desktop Player Rig")]
        [Tooltip("The GameObject representing the Desktop Player Rig.")]
        public GameObject localPlayerDesktop;

        [Tooltip("The GameObject representing the Desktop Player's head.")]
        public GameObject localPlayerHeadDesktop;

        [Header("VR Player Rig")]
        [Tooltip("The GameObject representing the VR Player Rig.")]
        public GameObject localPlayerVR;

        [Tooltip("The GameObject representing the VR Player's head.")]
        public GameObject localPlayerHeadVR;

        public UnityEvent OnSwitchToVR;
        public UnityEvent OnSwitchToDesktop;

        private bool isVRActive; // Track whether XR is currently active

        public static XRDesktopSwitcher? Instance => instance;
        public bool IsVRActive => isVRActive;

        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
            else
            {
                Destroy(this);
            }
        }

        private void Start()
        {
            // A missing key reads as 1, so a launch with no saved key is treated as the first run.
            if (PlayerPrefs.GetInt("isFirstRun", 1) == 1)
            {
                if (initializeXrOnStartup && XRSettings.isDeviceActive)
                {
                    StartXR();
                }
                else
                {
                    StopXR();
                }
                PlayerPrefs.SetInt("isFirstRun", 0);
            }
            else
            {
                if (PlayerPrefs.GetInt("isVRActive", 0) == 1 && XRSettings.isDeviceActive)
                {
                    StartXR();
                }
                else
                {
                    StopXR();
                }
            }
        }

        [ContextMenu("Toggle XR Mode")]
        public void ToggleMode()
        {
            // Uses the desktop rig's active state, not isVRActive, to decide which way to switch.
            if (localPlayerDesktop.activeSelf)
            {
                StartXR(); // Switch to VR mode
            }
            else
            {
                StopXR(); // Switch to Desktop mode
            }
        }

        /// <summary>
        /// The mode is saved and flagged before the coroutine finishes, so it reads as VR even if
        /// XR then fails to initialize.
        /// </summary>
        public void StartXR()
        {
            PlayerPrefs.SetInt("isVRActive", 1);
            PlayerPrefs.Save();
            isVRActive = true;
            StartCoroutine(StartXRRoutine());
        }

        public void StopXR()
        {
            PlayerPrefs.SetInt("isVRActive", 0);
            PlayerPrefs.Save();
            isVRActive = false;
            StartCoroutine(StopXRRoutine());
        }

        private IEnumerator StartXRRoutine()
        {
            localPlayerDesktop.SetActive(false); // Turn off desktop rig

            // Align XR rig with desktop rig position and rotation
            localPlayerHeadVR.transform.position = new Vector3(
                localPlayerDesktop.transform.position.x,
                localPlayerHeadVR.transform.position.y,
                localPlayerDesktop.transform.position.z);
            localPlayerHeadVR.transform.rotation = localPlayerDesktop.transform.rotation;

            // Handle audio listener transitions
            Destroy(localPlayerHeadDesktop.GetComponent<AudioListener>());
            if (localPlayerHeadVR.GetComponent<AudioListener>() == null)
            {
                localPlayerHeadVR.AddComponent<AudioListener>();
            }

            localPlayerVR.SetActive(true); // Turn on VR rig

            Debug.Log("Initializing XR...");
            // Initializes only when no loader is active, then waits one frame if it is still
            // missing before the final check.
            if (XRGeneralSettings.Instance.Manager.activeLoader == null)
            {
                // If the loader fails, activeLoader stays null; after one frame the error branch
                // below reports it.
                XRGeneralSettings.Instance.Manager.InitializeLoaderSync();

                // Wait a frame if the loader is not initialized
                if (XRGeneralSettings.Instance.Manager.activeLoader == null)
                {
                    yield return null;
                }
            }

            if (XRGeneralSettings.Instance.Manager.activeLoader == null)
            {
                Debug.LogError("Initializing XR Failed. Check Editor or Player log for details.");
            }
            else
            {
                Debug.Log("Starting XR...");
                XRGeneralSettings.Instance.Manager.StartSubsystems();
            }

            // Raised even when initialization failed, after the rigs have already been switched.
            OnSwitchToVR?.Invoke();

            // Ensure XR mode is marked as active
            isVRActive = true;
        }

        private IEnumerator StopXRRoutine()
        {
            // Subsystems are stopped and the loader deinitialized only if initialization had
            // completed; the yield then puts the rig switch one frame later.
            if (XRGeneralSettings.Instance.Manager.isInitializationComplete)
            {
                Debug.Log("Stopping XR...");
                XRGeneralSettings.Instance.Manager.StopSubsystems();
                XRGeneralSettings.Instance.Manager.DeinitializeLoader();
            }

            yield return null;

            localPlayerVR.SetActive(false); // Turn off VR rig

            // Align desktop rig with VR rig position and rotation
            localPlayerDesktop.transform.position = localPlayerVR.transform.position;
            // Raises the desktop rig by half of its MovementModeSelector's StartHeight; for
            // example 1.8 lifts it 0.9. The rig must carry that component.
            localPlayerDesktop.transform.position += new Vector3(
                0,
                localPlayerDesktop.GetComponent<MovementModeSelector>().StartHeight * 0.5f,
                0
            );
            localPlayerDesktop.transform.rotation = localPlayerVR.transform.rotation;

            // Handle audio listener transitions
            Destroy(localPlayerHeadVR.GetComponent<AudioListener>());
            if (localPlayerHeadDesktop.GetComponent<AudioListener>() == null)
            {
                localPlayerHeadDesktop.AddComponent<AudioListener>();
            }

            localPlayerDesktop.SetActive(true); // Turn on desktop rig

            // Caps the frame rate at the current display refresh rate for desktop mode.
            Application.targetFrameRate = Screen.currentResolution.refreshRate;
            Debug.Log("XR Stopped.");

            OnSwitchToDesktop?.Invoke(); // Trigger desktop event
        }

        public GameObject getLocalPlayer()
        {
            // Chooses by XRSettings.isDeviceActive rather than isVRActive, so during a switch it
            // can return a different rig than the saved mode.
            if (XRSettings.isDeviceActive)
            {
                return localPlayerVR;
            }
            else
            {
                return localPlayerDesktop;
            }
        }
    }
}
