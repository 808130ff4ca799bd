using System;
using UnityEngine;

namespace Spaces
{
    /// <summary>
    /// A prefab that room content spawns at runtime; its id names the prefab on every client.
    /// </summary>
    [RequireComponent(typeof(Melritec.Spaces.SpacesNetworkIdentity))]
    public class SpacesNetworkSpawnable : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Names this prefab on every client. Given when the component is added.")]
        private string id = "";

        public Guid spawnableId => Guid.TryParse(id, out Guid guid) ? guid : Guid.Empty;

        public void Reset()
        {
            id = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Removes this object on every client, through the controller that spawned it.
        /// </summary>
        public void Despawn()
        {
            SpacesNetworkRuntimeSpawnController controller = SpacesNetworkRuntimeSpawnController.GetSpawnControllerForPrefab(spawnableId);
            if (controller != null)
            {
                controller.DespawnLocally(this);
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }
}
