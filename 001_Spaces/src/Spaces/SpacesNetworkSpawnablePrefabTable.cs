using System.Collections.Generic;
using UnityEngine;

namespace Spaces
{
    /// <summary>
    /// The prefabs a spawn controller may spawn, shared by all clients.
    /// </summary>
    [CreateAssetMenu(menuName = "Spaces/Network Spawnable Prefab Table")]
    public class SpacesNetworkSpawnablePrefabTable : ScriptableObject
    {
        public List<SpacesNetworkSpawnable> spacesNetworkSpawnables = new List<SpacesNetworkSpawnable>();
    }
}
