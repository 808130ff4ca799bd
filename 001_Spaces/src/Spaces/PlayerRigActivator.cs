/*
 * Base for components that run a rig's activation and deactivation as coroutines. It exposes the
 * rig last targeted and the current activation state, which starts Inactive and is set by
 * subclasses through the protected field.
 */
using System.Collections;
using UnityEngine;

namespace Spaces
{
    public abstract class PlayerRigActivator : MonoBehaviour, PlayerRig.IPlayerRigActivator
    {
        public SpacesPlayerRig CurrentTargetRig { get; protected set;}
        public RigActivationState ActivateionState { get { return _activationState; } }

        protected RigActivationState _activationState = RigActivationState.Inactive;

        public abstract IEnumerator ActivateRig(SpacesPlayerRig rig, SpacesPlayerRig previousRig = null);
        public abstract IEnumerator DeactivateRig(SpacesPlayerRig rig);
    }
}
