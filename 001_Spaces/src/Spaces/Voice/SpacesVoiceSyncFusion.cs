using ExitGames.Client.Photon.StructWrapping;
using Fusion;
using Spaces.Common;
using Spaces.Networking.Shared;
using System.Collections.Generic;
using UnityEngine;
using Utilities.Tools;

namespace Spaces.Voice {

	/// <summary>
	/// Synchronizes voice chat state for Spaces players over the Fusion networking system.
	/// </summary>
	public class SpacesVoiceSyncFusion : NetworkBehaviour
	{
		/// <summary>
		/// Every spawned voice sync on this client; UpdateMuteAll scans it to derive MuteAllActive.
		/// </summary>
		private static HashSet<SpacesVoiceSyncFusion> _instances = new HashSet<SpacesVoiceSyncFusion>();

		[SerializeField] private bool _enableDebugMessages = false;

		private SpacesAvatarSyncFusion _avatarSync;

		/// <summary>
		/// Set only by the state authority, which is the owning player; the change callback runs on
		/// every client.
		/// </summary>
		[Networked(OnChanged = nameof(MuteOthersChanged)), HideInInspector]
		private NetworkBool muteOthers { get; set; }

		public static SpacesVoiceSyncFusion LocalPlayerInstance { get; private set; }
		public bool IsEventHost => _avatarSync != null && _avatarSync.IsEventHost();
		public static bool MuteAllActive { get; private set; }

		public static event System.Action muteAllChanged;

		private void Awake() {
			_avatarSync = GetComponent<SpacesAvatarSyncFusion>();
		}

		public override void Spawned() {
			DebugMSG(gameObject.name + "spawned", this);
			if (!_instances.Contains(this)) {
				_instances.Add(this);
			}

			// Only the owned object becomes LocalPlayerInstance; proxies are just tracked. Every
			// spawn recomputes mute-all, as a host's proxy may arrive with muteOthers already set.
			if (HasStateAuthority) {
				LocalPlayerInstance = this;
			}

			UpdateMuteAll();
		}

		public override void Despawned(NetworkRunner runner, bool hasState) {
			DebugMSG(gameObject.name + "despawned", this);
			if (_instances.Contains(this)) {
				_instances.Remove(this);
			}

			if (LocalPlayerInstance == this) {
				LocalPlayerInstance = null;
			}

			// A leaving host may have been the one holding mute-all, so the flag is recomputed
			// without it.
			if (IsEventHost) {
				UpdateMuteAll();
			}

			// If a host leaves with mute-all on and the local player is another host, the local
			// player takes it over so attendees stay muted.
			if (muteOthers && IsEventHost && LocalPlayerInstance != null && LocalPlayerInstance != this && LocalPlayerInstance.HasStateAuthority && LocalPlayerInstance.IsEventHost) {
				LocalPlayerInstance.muteOthers = true;
			}
		}

		/// <summary>
		/// Cleanup repeated here for objects destroyed without a Despawned call.
		/// </summary>
		private void OnDestroy() {
			if (_instances.Contains(this)) {
				_instances.Remove(this);
			}

			if (LocalPlayerInstance == this) {
				LocalPlayerInstance = null;
			}
		}

		[Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.Proxies)]
		public void RPC_DeactivateMuteAll() {
			DebugMSG(gameObject.name + ": RPC DeactivateMuteAll invoked", this);

			// Runs on the receiving clients: only a different local host turns off its own flag,
			// and only when the sender is a host, so one host's release clears mute-all for every
			// host.
			if (!IsEventHost) return;
			if (LocalPlayerInstance == null) return;
			if (LocalPlayerInstance == this) return;
			if (!LocalPlayerInstance.IsEventHost) return;

			// Deactivate mute others
			if (LocalPlayerInstance.muteOthers)
			{
				LocalPlayerInstance.muteOthers = false;
			}
		}

		[UnityEngine.Scripting.Preserve]
		private static void MuteOthersChanged(Changed<SpacesVoiceSyncFusion> changed) {
			DebugMSG(changed.Behaviour.name + " MuteOthersChanged -> " + changed.Behaviour.muteOthers, changed.Behaviour);

			UpdateMuteAll();
		}

		public static void ForceMuteOthers(bool on) {
			if (LocalPlayerInstance == null) {
				Debug.LogError("Local player instance not set. Cannot mute others while not connected to voice chat.");
				return;
			}

			LocalPlayerInstance.ForceMuteOthersInternal(on);
		}

		/// <summary>
		/// Forcefully mutes everyone except the local player. Can be called by any player. This is an event host privilege and only works if the calling player is also the event host.
		/// </summary>
		private void ForceMuteOthersInternal(bool on) {
			DebugMSG(gameObject.name + ": ForceMuteOthers -> " + on, this);

			// Writes only on a real change to avoid a redundant network update.
			if (muteOthers != on)
			{
				muteOthers = on;
			}

			// Mute others deactivated. Call RPC to deactivate locally on all clients
			if (!on)
			{
				RPC_DeactivateMuteAll();
			}
		}

		/// <summary>
		/// Mute-all is active when any event host has muteOthers set; flags from non-hosts are
		/// ignored.
		/// </summary>
		private static void UpdateMuteAll() {
			DebugMSG("Update mute all...");

			bool newVal = false;
			foreach (SpacesVoiceSyncFusion voiceSync in _instances) {
				if (voiceSync == null) continue;
				if (!voiceSync.IsEventHost) continue;

				if (voiceSync.muteOthers) {
					newVal = true;
					break;
				}
			}

			bool changed = MuteAllActive != newVal;
			MuteAllActive = newVal;

			DebugMSG($"<color=#ffb759><b>VoiceSync: </b></color>MuteAllActive = {MuteAllActive}");

			if (changed) {
				muteAllChanged?.Invoke();
			}
		}

		private static void DebugMSG(string message, SpacesVoiceSyncFusion target = null) {
			// Debug properties
			if (target != null && !target._enableDebugMessages) return;

			Debug.Log($"<color=#ffb759><b>VoiceSync: </b></color>" + message, target);
		}
	}
}
