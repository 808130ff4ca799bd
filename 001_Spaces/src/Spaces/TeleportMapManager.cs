/*
 * Builds the player's teleport map each time a room loads and removes it when the room is left,
 * through RoomController's events. On load, each placeholder SpacesTeleportMapButton in the scene
 * is replaced by an instance of the button prefab. Clicking that button teleports the player to
 * the placeholder's target and closes both menus. The level's SpacesTeleportMap is then moved
 * under the menu's map root and shown, or the map panel is hidden when the level has none.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Melritec.Spaces;
using TMPro;
using CurvedUI;

namespace Spaces
{
    public class TeleportMapManager : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("The panel in the panel in the player menu to activate/deactive when a TeleportMap was found / not found.")]
        private GameObject playerMapPanel;
        [SerializeField]
        [Tooltip("The TeleportMap form the level we get parented below this.")]
        private Transform teleportMapRoot;
        [SerializeField] private GameObject buttonPrefab;

        private SpacesTeleportMap teleportMap;
        private PlayerMenu playerMenu;
        private StartMenuUI mainMenu;

        private void Start()
        {
            var roomController = FindObjectOfType<RoomController>();
            // Subscribed here and removed in OnDestroy; the removal goes through
            // RoomController.instance, so it depends on that being the same object found here.
            roomController.OnRoomLoaded += InitTeleportMap;
            roomController.OnRoomLeft += DestroyMap;

            playerMenu = FindObjectOfType<PlayerMenu>();
            mainMenu = FindObjectOfType<StartMenuUI>();
        }

        private void OnDestroy()
        {
            if (RoomController.instance != null)
            {
                RoomController.instance.OnRoomLoaded -= InitTeleportMap;
                RoomController.instance.OnRoomLeft -= DestroyMap;
            }
        }

        public void InitTeleportMap(string roomName)
        {
            // Passing true includes inactive placeholders, so buttons inside hidden panels are
            // converted too.
            var mapButtons = FindObjectsOfType<SpacesTeleportMapButton>(true);

            foreach (var mapButton in mapButtons)
            {
                var uiMapButton = CreateTeleportButton(mapButton);
                // The foreach variable is captured per iteration, so each button teleports to its
                // own placeholder's target.
                uiMapButton.onClick.AddListener(() => TeleportController.TeleportPlayerTo(mapButton.target));
                uiMapButton.onClick.AddListener(() => playerMenu.Close());
                uiMapButton.onClick.AddListener(() => mainMenu.CloseMainMenu());
                Canvas canvas = uiMapButton.GetComponentInParent<Canvas>();
                if (canvas != null)
                {
                    canvas.worldCamera = Camera.main;
                    canvas.AddComponentIfMissing<CurvedUISettings>().Angle = 0;
                    canvas.AddComponentIfMissing<CurvedUIRaycaster>().ignoreReversedGraphics = false;
                }
            }

            teleportMap = FindObjectOfType<SpacesTeleportMap>(true);
            if (teleportMap == null)
            {
                Debug.Log("Could not find teleport map");
                playerMapPanel.SetActive(false);
                return;
            }

            if (!playerMapPanel)
            {
                Debug.LogError("No teleport map panel has been assigned.");
                return;
            }

            Debug.Log("Setting up teleport map");

            // Passing false keeps the map's local position, rotation and scale, so it is placed
            // relative to the root rather than where it sat in the level.
            teleportMap.transform.SetParent(teleportMapRoot, false);
            teleportMap.gameObject.SetActive(true);
            playerMapPanel.SetActive(true);

            teleportMapRoot.GetComponentInParent<CurvedUISettings>(true)?.AddEffectToChildren();
        }

        private Button CreateTeleportButton(SpacesTeleportMapButton dummyButton)
        {
            // Read before the placeholder is destroyed so the replacement keeps the same active
            // flag; Destroy takes effect at the end of the frame.
            bool previousActive = dummyButton.gameObject.activeSelf;
            GameObject uiButtonObj = Instantiate(buttonPrefab, dummyButton.transform.position, dummyButton.transform.rotation, dummyButton.transform.parent);
            uiButtonObj.name = dummyButton.buttonText;
            uiButtonObj.GetComponentInChildren<TMP_Text>().text = dummyButton.buttonText;
            Destroy(dummyButton.gameObject);
            uiButtonObj.gameObject.SetActive(previousActive);
            return uiButtonObj.GetComponent<Button>();
        }

        private void DestroyMap()
        {
            if (teleportMap != null)
            {
                Destroy(teleportMap.gameObject);
            }
        }
    }
}
