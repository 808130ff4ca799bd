using System;
using Melritec.Spaces;
using UnityEngine;

namespace Spaces
{
    /// <summary>
    /// Spawns and despawns the prefabs of its table at runtime. Local spawns and despawns are
    /// announced so the network layer can repeat them on the other clients, which call the Remote
    /// methods.
    /// </summary>
    public class SpacesNetworkRuntimeSpawnController : MonoBehaviour
    {
        public SpacesNetworkSpawnablePrefabTable prefabTable;

        public event Action<SpacesNetworkIdentity> onLocallySpawned;
        public event Action<SpacesNetworkIdentity> onLocallyDespawned;

        /// <summary>
        /// The controller whose table holds the prefab with this id, or null.
        /// </summary>
        public static SpacesNetworkRuntimeSpawnController GetSpawnControllerForPrefab(Guid spawnableId)
        {
            foreach (SpacesNetworkRuntimeSpawnController controller in FindObjectsOfType<SpacesNetworkRuntimeSpawnController>())
            {
                if (controller.prefabTable != null && controller.prefabTable.spacesNetworkSpawnables.Exists(s => s != null && s.spawnableId == spawnableId))
                {
                    return controller;
                }
            }
            return null;
        }

        /// <summary>
        /// Spawns the table's prefab at the given index at this object, for everybody (wired to
        /// room content).
        /// </summary>
        public void SpawnPrefab(int index)
        {
            SpacesNetworkIdentity identity = Create(prefabTable.spacesNetworkSpawnables[index], transform.position, transform.rotation);
            identity.SpawnedDuringRuntime(SpacesNetworkIdentity.GenerateUniqueID());
            onLocallySpawned?.Invoke(identity);
        }

        /// <summary>
        /// Spawns a prefab that another client spawned; the caller gives it that client's netId.
        /// </summary>
        public SpacesNetworkIdentity SpawnPrefabRemote(SpacesNetworkSpawnable spawnable, Vector3 position, Quaternion rotation)
        {
            return Create(spawnable, position, rotation);
        }

        public void DespawnLocally(SpacesNetworkSpawnable spawnable)
        {
            onLocallyDespawned?.Invoke(spawnable.GetComponent<SpacesNetworkIdentity>());
            Destroy(spawnable.gameObject);
        }

        public void DespawnSpacesNetworkSpawnableRemote(SpacesNetworkIdentity identity)
        {
            if (identity != null)
            {
                Destroy(identity.gameObject);
            }
        }

        private SpacesNetworkIdentity Create(SpacesNetworkSpawnable spawnable, Vector3 position, Quaternion rotation)
        {
            SpacesNetworkSpawnable instance = Instantiate(spawnable, position, rotation);
            instance.gameObject.SetActive(true);
            return instance.GetComponent<SpacesNetworkIdentity>();
        }
    }
}
