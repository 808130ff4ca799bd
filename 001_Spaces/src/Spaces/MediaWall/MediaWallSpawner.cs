using Fusion;
using Melritec.Spaces;
using UnityEngine;

namespace Spaces.MediaWall
{
    /// <summary>
    /// Each time a room loads, this spawns one networked wall per content holder and hides the
    /// holder's mesh.
    /// </summary>
    public class MediaWallSpawner : MonoBehaviour
    {
        [SerializeField] private GameObject mediaWallPrefab;

        private void Start()
        {
            // Subscribed once; OnDestroy removes it, so a RoomController that outlives this object
            // stops calling it.
            FindObjectOfType<RoomController>().OnNewRoomLoaded += SpawnMediaWalls;
        }

        private void OnDestroy()
        {
            if (RoomController.instance != null) RoomController.instance.OnNewRoomLoaded -= SpawnMediaWalls;
        }

        private void SpawnMediaWalls()
        {
            var runner = FindObjectOfType<NetworkRunner>();
            var rooms = FindObjectsOfType<Melritec.Spaces.MediaWall>();
            if (rooms == null || rooms.Length == 0) return;
            foreach (var room in rooms)
            {
                room.gameObject.GetComponent<MeshRenderer>().enabled = false;
                // A spawned wall finds its content by network ID, because it is not a child of the
                // holder.
                var temp = runner.Spawn(mediaWallPrefab);
                temp.GetComponent<MediaWallController>().SetDataHolderID(room.GetComponent<SpacesNetworkIdentity>().netId);
            }
        }
    }
}
