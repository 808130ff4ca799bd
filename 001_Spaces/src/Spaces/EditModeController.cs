/*
 * Switches the app between walking around and the Battlehub runtime editor. Start resolves the
 * editor service and makes HotkeyManager suspend hotkeys while an editor input field has focus. It
 * then subscribes to game mode and scene changes and forces normal mode once, which finds the
 * editor camera. GamemodeChanged turns edit mode on for Edit and off for Normal; other modes leave
 * it unchanged. ToggleEditMode swaps cameras, editor UI and player controls in one step.
 * isRTECamSet moves the editor camera to the player at most once per active scene.
 */
using Battlehub.RTCommon;
using Spaces.Common;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Spaces
{
    public class EditModeController : Singleton<EditModeController>
    {
        public GameObject canvas;

        [SerializeField] private GameObject transformHandles;
        [SerializeField] private GameObject _RTH_URP;
        
        [SerializeField]
        [Space]
        private PlayerMenu playerMenu;
        [SerializeField] private Camera playerCamera;
        
        [SerializeField] private SpacesDesktopPlayerController _FPController;

        private IRTE runtimeEditor;
        private RTEBase _RTEWindow;
        private RTECamera _RTECamera;

        private bool isRTECamSet = false;
        
        // Start is called before the first frame update
        void Start()
        {
            runtimeEditor = IOC.Resolve<IRTE>();
            
            // hotkeys are also triggered when RTH tools are used
            HotkeyManager.Instance.SetHotkeysDisabledCallback(() =>
            {
                return runtimeEditor.IsInputFieldFocused;
            });

            GamemodeManager.Instance.OnGamemodeChanged += GamemodeChanged;
            SceneManager.activeSceneChanged += ResetRTECam;

            // Must come before the next lines, because _RTECamera is only assigned inside
            // ToggleEditMode.
            ToggleEditMode(false);
            _RTECamera.transform.position = playerCamera.transform.position;
            // Tagged MainCamera so that lookups by that tag can find the editor camera while it is
            // active.
            _RTECamera.tag = "MainCamera";
            _RTECamera.Camera.nearClipPlane = 0.2f;
        }

        private void OnDestroy()
        {
            // Removes the two handlers Start added, so a destroyed controller is no longer called.
            GamemodeManager.Instance.OnGamemodeChanged -= GamemodeChanged;
            SceneManager.activeSceneChanged -= ResetRTECam;
        }

        private void GamemodeChanged(GamemodeManager.Gamemode mode)
        {
            // The player menu is closed on every mode change, including modes that do not toggle
            // editing.
            playerMenu.Close();
            if (mode == GamemodeManager.Gamemode.Edit)
                ToggleEditMode(true);
            if (mode == GamemodeManager.Gamemode.Normal)
                ToggleEditMode(false);
        }

        private void ToggleEditMode(bool state)
        {
            if (state)
            {
                HotkeyManager.Instance.DisablePlayerMovement();
                HotkeyManager.Instance.DisableToggleFlightModeHotkey();
            }
            else
            {
                HotkeyManager.Instance.EnablePlayerMovement();
                HotkeyManager.Instance.EnableToggleFlightModeHotkey();
            }
            // Mouse look is on exactly when edit mode is off, matching the movement branch above.
            HotkeyManager.Instance.EnablePlayerMouseLook(!state);
            
            canvas.SetActive(state);
            transformHandles.SetActive(state);
            _RTH_URP.SetActive(state);
            
            // The local avatar is shown only while editing. The null-conditional skips players
            // without an RPM_AvatarManager child.
            if (SpacesPlayer.LocalPlayer != null)
                SpacesPlayer.LocalPlayer.GetComponentInChildren<RPM_AvatarManager>()?.ShowAvatar(state);

            
            // Activate the RTEditor
            if (!_RTEWindow) _RTEWindow = FindObjectOfType<RTEBase>(true);
            _RTEWindow.gameObject.SetActive(state);

            // Searched again on every toggle, unlike the window, so a camera from a newly loaded
            // scene is picked up.
            _RTECamera = FindObjectOfType<RTECamera>(true);
            
            // ResetRTECam clears the flag on each active scene change, so the camera returns to
            // the player once in each new scene.
            if (!isRTECamSet)
            {
                SetRTECamToPlayer();
                isRTECamSet = true;
            }
            _RTECamera.gameObject.SetActive(state);
            playerCamera.gameObject.SetActive(!state);
            
            // Destroy RTECanvasRaycasterEvents because it overrides addEventListeners
            // https://forum.battlehub.net/opensource/topic/track-down-problem-with-rteditor-openVR-controls-i-have-a-idea/#post-39089
            // Fixes AutoUIWorldSpace
            if (playerCamera.gameObject.TryGetComponent<CurvedUI.CurvedUIPhysicsRaycaster>(out var _cuiraycaster))
                Destroy(_cuiraycaster);
            
            // Deselect all objects
            runtimeEditor.Selection.objects = new GameObject[0];
        }
        
        /// <summary>
        /// The signature matches SceneManager.activeSceneChanged; both scene arguments are ignored.
        /// </summary>
        private void ResetRTECam(Scene arg0, Scene arg1)
        {
            isRTECamSet = false;
        }

        public void SetRTECamToPlayer()
        {
            //need to find Gizmo Transform Handles
            // the camera position is stored in the uneditor component and needs to be exposed and set
            // to the player's camera position
            // for some reason the offset needs to be added
            Battlehub.RTHandles.RuntimeSceneComponent searchComp =
                FindObjectOfType<Battlehub.RTHandles.RuntimeSceneComponent>();
            if (searchComp != null)
            {
                // Example: a player camera at (2, 1.6, -3) gives the scene component a camera
                // position of (2, 2.6, -3). If no RuntimeSceneComponent exists, nothing is moved.
                searchComp.CameraPosition =
                    new Vector3(playerCamera.transform.position.x, playerCamera.transform.position.y+1, playerCamera.transform.position.z);
            }
            
            
        }
    }
}
