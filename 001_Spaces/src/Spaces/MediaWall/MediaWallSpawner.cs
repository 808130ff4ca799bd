/*
 * Turns each scene content holder into a networked wall. When the room controller reports a newly
 * loaded room, each holder's mesh is hidden, and a controller prefab is spawned with the holder's
 * network ID so it can load that holder's content.
 */
using Fusion;
using Melritec.Spaces;
using UnityEngine;

namespace Spaces.MediaWall
{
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

        /// <summary>
        /// Holders are found by a scene search on each call, so each room load spawns one new wall
        /// per holder present.
        /// </summary>
        private void SpawnMediaWalls()
        {
            var runner = FindObjectOfType<NetworkRunner>();
            var mediaWallHolders = FindObjectsOfType<Melritec.Spaces.MediaWall>();
            if (mediaWallHolders == null || mediaWallHolders.Length == 0) return;
            foreach (var holder in mediaWallHolders)
            {
                holder.gameObject.GetComponent<MeshRenderer>().enabled = false;
                var wall = runner.Spawn(mediaWallPrefab);
                wall.GetComponent<MediaWallController>().SetDataHolderID(holder.GetComponent<SpacesNetworkIdentity>().netId);
            }
        }
    }
}
