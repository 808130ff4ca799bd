/*
 * Coordinates screen sharing across a Fusion session so that a newer emitter makes the local one
 * stop. The networked EmittingPlayer and EmittingPlayerName are written only on the state
 * authority, either directly or through RPC_SetEmitter from other clients. The local
 * ScreenSharingEmitter reports start and stop through the listener callbacks, which claim or
 * release the emitter slot and toggle the controller's start button. Update watches the networked
 * player and stops local emission once another player has taken the slot. The state authority also
 * tears down the controller setup when the room is left.
 */
using System;
using Fusion;
using Spaces;
using UnityEngine;
using UnityEngine.Serialization;

[NetworkBehaviourWeaved(66)]
public class SpacesEmissionOrchestrator : NetworkBehaviour, ScreenSharingEmitter.IEmitterListener
{
    // where properties are implemented using network state the code looks macro-like
    // the weaver is going to synthesis the actual getter, setter implementations ...

    // state for the currently emitting player
    [Networked] public PlayerRef EmittingPlayer { get; set; }
    [Networked, Capacity(64)] public NetworkString<_64> EmittingPlayerName { get; set; }

    /// <summary>
    /// Name published when this client starts emitting; SpacesEmitterMenu.UpdateEmitterName sets it
    /// from its name field.
    /// </summary>
    public string localEmitterName;

    // unity set-up
    public ScreenSharingEmitter emitter;

    /// <summary>
    /// Becomes true only once the networked EmittingPlayer names the local player after a local
    /// start. Until then, Update does not treat a mismatch as a takeover, because the claim may
    /// still be travelling through the RPC.
    /// </summary>
    private bool emissionNotified = false;
    private bool isEmitting = false;
    private ScreenSharingController controller;
    private bool isOwner;
    /// <summary>
    /// Kept so that Despawned can unsubscribe the same delegate instance.
    /// </summary>
    private Action onRoomLeaving;

    private void Awake()
    {
        if( controller == null)
        {
            controller = GetComponentInParent<ScreenSharingController>(true);
        }

        if (emitter == null)
        {
            // Falls back to a sibling emitter under the same parent, which requires this object to
            // have a parent.
            emitter = transform.parent.GetComponentInChildren<ScreenSharingEmitter>(true);
        }
        if (emitter)
        {
            // Registers this object as the emitter's listener, so its start and stop notifications
            // reach the callbacks below.
            emitter.listener = this;
        }
    }

    public override void Spawned()
    {
        // Cached so that Despawned unsubscribes only if Spawned subscribed.
        isOwner = Object.HasStateAuthority;
        if(isOwner)
        {
            onRoomLeaving = () =>
            {
                controller.DestroySetup();
            };
            // Only the state authority subscribes. A RoomController must exist in the scene,
            // active or not.
            FindObjectOfType<RoomController>(true).OnRoomLeaving += onRoomLeaving;
        }
        
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        // Every client destroys the setup on despawn, not just the owner.
        GetComponentInParent<ScreenSharingController>(true).DestroySetup();

        if(isOwner)
        {
            FindObjectOfType<RoomController>(true).OnRoomLeaving -= onRoomLeaving;
        }
    }

    private void Update()
    {
        // Trace: a local start sets isEmitting and clears emissionNotified. When EmittingPlayer
        // equals the local id, emissionNotified becomes true. If EmittingPlayer later changes to
        // another id, the local emission is stopped.
        if (isEmitting && !emissionNotified)
        {
            if (EmittingPlayer == Runner.LocalPlayer.PlayerId)
            {
                emissionNotified = true;
            }
        }
        else if (isEmitting && emissionNotified)
        {
            // the session camera has started emitting on another client
            if (EmittingPlayer != Runner.LocalPlayer.PlayerId)
            {
                // stop local emission
                Debug.LogWarning($"Another player {EmittingPlayer} (local:{Runner.LocalPlayer.PlayerId}) starts emitting: stopping local emission");
                StopEmitting();
            }
        }
    }

    public void OnStartEmitting(ScreenSharingEmitter emitter)
    {
        Debug.Log($"OnStartEmitting");
        // The slot is claimed before local flags are set, and emissionNotified is reset, so that
        // Update waits for this claim to come back.
        SetEmitter(Runner.LocalPlayer.PlayerId, localEmitterName);
        isEmitting = true;
        emissionNotified = false;
        controller.startButton.gameObject.SetActive(false);
    }

    public void OnStopEmitting(ScreenSharingEmitter emitter)
    {
        isEmitting = false;
        // ony reset if that is the the emitting device
        if (EmittingPlayer == Runner.LocalPlayer.PlayerId)
        {
            // Clearing only when the slot still names this player means a stop caused by another
            // player's takeover leaves their claim intact.
            SetEmitter(PlayerRef.None, "");
        }
        controller.startButton.gameObject.SetActive(true);
    }


    /// <summary>
    /// The state authority writes directly, while other clients forward through the RPC. On those
    /// clients the value changes only after it reaches the authority and replicates back.
    /// </summary>
    public void SetEmitter(PlayerRef emitter, string name)
    {
        if (Object.HasStateAuthority)
        {
            EmittingPlayer = emitter;
            EmittingPlayerName = name;
        }
        else
        {
            RPC_SetEmitter(emitter, name);
        }
    }

    /// <summary>
    /// Any client may call this, but the body runs only on the state authority.
    /// </summary>
    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void RPC_SetEmitter(PlayerRef emitter, string name)
    {
        EmittingPlayer = emitter;
        EmittingPlayerName = name;
    }

    [BehaviourButtonAction("Start emitting")]
    public void StartEmitting()
    {
        emitter.ConnectScreenSharing();
    }

    /// <summary>
    /// Also called from Update when another player takes over the slot.
    /// </summary>
    [BehaviourButtonAction("Stop emitting")]
    public void StopEmitting()
    {
        emitter.DisconnectScreenSharing();
    }
}
