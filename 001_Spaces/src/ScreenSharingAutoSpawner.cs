using Fusion;
using Spaces;
using UnityEngine;

public class ScreenSharingAutoSpawner : MonoBehaviour
{
    [SerializeField]
    private GameObject screenSharingAutoSpawnPrefab;

    // Start is called before the first frame update
    void Start()
    {
        // add rooom loaded event on the room controller
        FindObjectOfType<RoomController>().OnNewRoomLoaded += SpawnScreenSharingScreens;
    }

    private void OnDestroy()
    {
        if (RoomController.instance != null) RoomController.instance.OnNewRoomLoaded -= SpawnScreenSharingScreens;
    }

    /// <summary>
    /// Spawns one networked screen for every marker in the loaded room, inactive markers included.
    /// </summary>
    private void SpawnScreenSharingScreens()
    {
        // Every client that receives OnNewRoomLoaded runs this and spawns its own set.
        NetworkRunner runner = FindObjectOfType<NetworkRunner>();
        // find all the screens
        SpacesFixedScreenSharingScreen[] screens = FindObjectsByType<SpacesFixedScreenSharingScreen>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        Debug.Log("Spawning Screensharing Screens");
        if (screens == null || screens.Length == 0)
        {
            return;
        }
        // spawn the network object at correct position using the controller
        foreach (SpacesFixedScreenSharingScreen screen in screens)
        {
            // Rotated 180 degrees about Y so the spawned screen faces the opposite way to the
            // marker's forward axis.
            NetworkObject screenGo = runner.Spawn(screenSharingAutoSpawnPrefab, screen.transform.position, screen.transform.rotation * Quaternion.Euler(0, 180, 0));
            ScreenSharingAutoSpawnSetupController screenSharingAutoSpawnSetupController = screenGo.GetComponent<ScreenSharingAutoSpawnSetupController>();
            screenSharingAutoSpawnSetupController.SetScreenData(screen);
        }

    }
}
