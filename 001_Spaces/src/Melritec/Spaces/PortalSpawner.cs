using Spaces;
using UnityEngine;

namespace Melritec.Spaces
{

    
    /// <summary>
    /// Portals get their handler only after a room finishes loading. Inactive portals are included.
    /// </summary>
    public class PortalSpawner : MonoBehaviour
    {
        // Start is called before the first frame update
        void Start()
        {
            RoomController.instance.OnRoomLoaded += SpawnPortals;
        }

        private void SpawnPortals(string roomName=null)
        {
            Portal[] portals = GameObject.FindObjectsOfType<Portal>(true);

            if(portals.Length == 0)
                Debug.Log($"found {portals.Length} portals in scene!");

            if(portals == null) return;

            // Runs again on every room load; a Portal that already has a PortalHandler keeps it.
            foreach (Portal p in portals)
            {
                if (p.GetComponent<PortalHandler>() == null) p.gameObject.AddComponent<PortalHandler>();
            }
        }

        private void OnDestroy()
        {
            if (RoomController.instance != null) RoomController.instance.OnRoomLoaded -= SpawnPortals;
        }
    }
}
