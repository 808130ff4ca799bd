/*
 * Abstract base for networked components. On first access it fetches the required
 * SpacesNetworkIdentity and caches it. Subclasses invoke sendUpdateDelegate to push their state.
 */
using System;
using UnityEngine;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(SpacesNetworkIdentity))]
    public abstract class SpacesNetworkComponent : MonoBehaviour, ISpacesNetworkUpdateSender
    {
        private SpacesNetworkIdentity _identity;
        public SpacesNetworkIdentity identity
        {
            get
            {
                if (_identity == null)
                {
                    _identity = GetComponent<SpacesNetworkIdentity>();
                }

                return _identity;
            }
        }

        public Action sendUpdateDelegate { get; set; }
    }
}
