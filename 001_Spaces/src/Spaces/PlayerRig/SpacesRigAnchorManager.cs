/*
 * Keeps the local player's root and head transforms under the active rig's Root and Head,
 * reparenting them on each rig change and falling back to this object when there is no rig.
 */
using Spaces;
using UnityEngine;

namespace Spaces.PlayerRig {
	public class SpacesRigAnchorManager : MonoBehaviour
	{
		[SerializeField] private Transform _localPlayerRoot;
		[SerializeField] private Transform _localPlayerHead;

		private void OnEnable()
		{
			SpacesRigManager.Instance.rigChanged += RigChanged;
			// Applies a rig that already exists right away, as if the event had fired with no
			// previous rig.
			if (SpacesRigManager.Instance.CurrentRig != null)
			{
				RigChanged(null, new SpacesRigManager.RigChangedEventArgs( null, SpacesRigManager.Instance.CurrentRig));
			}
		}

		private void OnDisable()
		{
			SpacesRigManager.Instance.rigChanged -= RigChanged;
		}

		private void RigChanged(object sender, SpacesRigManager.RigChangedEventArgs e)
		{
			SpacesPlayerRig newRig = e.NextRig;
			if (newRig == null)
			{
				_localPlayerRoot.SetParent(transform);
				_localPlayerHead.SetParent(transform);
			}
			else
			{
				// Passing false keeps the local pose, so both snap onto the rig's points; the
				// fallback above keeps world position instead.
				_localPlayerRoot.SetParent(newRig.Root, false);
				_localPlayerHead.SetParent(newRig.Head, false);
			}
		}
	}
}
