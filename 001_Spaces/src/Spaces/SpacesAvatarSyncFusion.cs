/*
 * Synchronises one player's avatar and profile over Photon Fusion. Two networked properties carry
 * the state: an avatar identifier string and a PlayerInfoNetworkStruct with name, unique username,
 * event role and flags. The peer with input authority fills them in at spawn and keeps them
 * current through LocalPlayer events it subscribes to. When they change, Fusion calls the static
 * handlers named in the Networked attributes. Those reload the avatar model, or refresh hand
 * visibility, the name label, voice spatialization and OnPlayerInfoChanged listeners. Spawned and
 * Despawned send the global joined and left events, and Despawned removes the LocalPlayer
 * subscriptions made at spawn.
 */
using System;
using System.Runtime.InteropServices;
using Fusion;
using UnityEngine;
using UnityEngine.Scripting;
using Spaces.Common;
using Spaces.SyncVars;
using TMPro;

namespace Spaces
{
    public class SpacesAvatarSyncFusion : NetworkBehaviour
    {
        public Transform HeadAnchor;
        public Transform LeftHandAnchor;
        public Transform RightHandAnchor;

        [SerializeField]
        private TMP_Text playerNameText;
        

        public event Action OnPlayerInfoChanged;

        /// <summary>
        /// Subscribed only on the authority peer. It copies the local mute state into the networked
        /// struct so that other peers see it.
        /// </summary>
        public void OnMuteBoolVarChanged(bool newValue)
        {
            PlayerInfoRef.IsMuted = newValue;
        }

        public bool GetPlayerIsMuted()
        {
            return PlayerInfoRef.IsMuted;
        }

        public override void Spawned()
        {
            // Runs first so that, on the authority peer, the identifier is written before the
            // check below loads the model.
            InitializeWhenSpawned();
            // Fusion calls no OnChanged for the state an object spawns with, so its avatar is loaded here.
            if (AvatarIdentifierSync.ToString() != "") UpdateAvatarModel(AvatarIdentifierSync.ToString());
            // Sent after the setup above, so listeners for the joined event find the profile
            // already in place on the authority peer.
            GlobalEvents.SendPlayerJoinedEvent(GetComponent<SpacesPlayer>());
        }
        
        protected void InitializeWhenSpawned()
        {
            Debug.Log("AvatarSyncFusion InitializeWhenSpawned");
            Debug.Log($"My local player is {LocalPlayer.Instance.gameObject}", LocalPlayer.Instance.gameObject);

            

            // Only the peer that controls this player copies its local state into the networked
            // properties and subscribes to later local changes.
            if (Object.HasInputAuthority)
            {
                Debug.Log("Subscribe to MuteBoolVar changes");
                MuteBoolVar.onValueChanged += OnMuteBoolVarChanged;
                // Seeded with the current value so the struct is correct before any change event
                // arrives.
                PlayerInfoRef.IsMuted = MuteBoolVar.Value;

                var localAvatar = LocalPlayer.Instance.LocalAvatarIdentifier;
                Debug.Log("SpacesAvatar: Setting Avatar Identifier to " + localAvatar);
                SetAvatarIdentifier(localAvatar);
                PlayerInfoRef.IsGuest = LocalPlayer.IsGuest;
                PlayerInfoRef.UsesVR = LocalPlayer.IsVRUSer;

                var localPlayerName = LocalPlayer.GetLocalPlayerName();
                Debug.Log("SpacesAvatar: Setting Player Name to " + localPlayerName);
                SetPlayerName(localPlayerName);
                
                var localUniqueUsername = LocalPlayer.GetLocalUniqueUserName();
                Debug.Log("SpacesAvatar: Setting UniqueUsername to " + localUniqueUsername);
                SetUniqueUsername(localUniqueUsername);

                var hideHands = LocalPlayerHandsController.Instance.hideAvatarHands;
                Debug.Log("SpacesAvatar: Setting Hide Hands to " + hideHands);
                SetHideHands(hideHands);
                
                var eventRole = LocalPlayer.EventRole;
                Debug.Log("SpacesAvatar: Setting EventRole to " + eventRole);
                SetEventRole(eventRole);

                // Despawned removes these four subscriptions under the same authority check.
                LocalPlayer.OnLocalDisplayNameChanged += SetPlayerName;
                LocalPlayer.OnLocalAvatarIDChanged += SetAvatarIdentifier;
                LocalPlayer.OnLocalUniqueNameChanged += SetUniqueUsername;

                LocalPlayer.OnEventRoleChanged += SetEventRole;
                
                ManageAudioSource();
            }
        }

        #region AvatarIdentifier

        /// <summary>
        /// Holds up to 32 characters. OnChanged names the static handler below.
        /// </summary>
        [Networked(OnChanged = nameof(AvatarIdentifierChanged))]
        private NetworkString<_32> AvatarIdentifierSync { get; set; }

        /// <summary>
        /// Preserve stops code stripping from removing the handler, because it is reached only
        /// through its name in the attribute.
        /// </summary>
        [Preserve]
        protected static void AvatarIdentifierChanged(Changed<SpacesAvatarSyncFusion> changed)
        {
            // LoadNew makes changed.Behaviour read the new value before it is used.
            changed.LoadNew();
            var identifier = changed.Behaviour.AvatarIdentifierSync;
            Debug.Log("New Avatar Identifier: " + identifier);
            changed.Behaviour.UpdateAvatarModel(identifier.ToString());
        }

        private void UpdateAvatarModel(string avatarID)
        {
            Debug.Log("AvatarSync UpdateAvatarModel: " + avatarID);
            var avatarManager = transform.GetComponentInChildren<RPM_AvatarManager>();
            // The callback runs after any player's avatar loads and hides the local player's own
            // hand models.
            avatarManager.LoadAvatar(avatarID, () =>
            {
                LocalPlayerHandsController.Instance.HideLocalPlayerHands();
            });
        }
        
        // invoked by own Player, if avatar changes
        public void SetAvatarIdentifier(string avatar_identifier)
        {
            Debug.Log("SetAvatarIdentifier " + avatar_identifier);
            // Writing the networked property from the authority peer leads Fusion to call
            // AvatarIdentifierChanged.
            AvatarIdentifierSync = avatar_identifier;
        }


        #endregion
        
        #region PlayerInfo
        
        /// <summary>
        /// The explicit layout pins every field to a byte offset. The gaps show 132 bytes for each
        /// NetworkString&lt;_32&gt; and 4 for each NetworkBool: PlayerName runs from 0 to 132, the
        /// bools sit at 132 through 148, UniqueUsername starts at 152 and EventRole at 284. A new
        /// field would start at 416 or later to avoid overlap.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct PlayerInfoNetworkStruct : INetworkStruct
        {
            [field: FieldOffset(0)]
            public NetworkString<_32> PlayerName { get; set; }

            [field: FieldOffset(132)]
            public NetworkBool HideHands { get; set; }

            [field: FieldOffset(136)]
            public NetworkBool IsGuest { get; set; }
            
            [field: FieldOffset(140)]
            public NetworkBool IsMuted { get; set; }

            [field: FieldOffset(144)]
            public NetworkBool UsesVR { get; set; }
            
            [field: FieldOffset(148)]
            public NetworkBool IsInGlobalChat { get; set; }
            
            [field: FieldOffset(152)]
            public NetworkString<_32> UniqueUsername { get; set; }
            
            [field: FieldOffset(284)]
            public NetworkString<_32> EventRole { get; set; }
        }
        
        /// <summary>
        /// MakeRef returns a reference into the networked state, so assignments such as
        /// PlayerInfoRef.IsMuted = x change the synced struct in place. Changes to it call
        /// PlayerInfoChanged.
        /// </summary>
        [Networked(OnChanged = nameof(PlayerInfoChanged))]
        [SerializeField]
        public ref PlayerInfoNetworkStruct PlayerInfoRef => ref MakeRef<PlayerInfoNetworkStruct>();

        public string GetPlayerName()
        {
            Debug.Log("GetPlayerName()");
            // Guests get a suffix. For example, the name "Player1" with IsGuest true gives
            // "Player1 (Gast)".
            return PlayerInfoRef.PlayerName.ToString() + (PlayerInfoRef.IsGuest ? " (Gast)" : "");
        }
        
        public void SetPlayerName(string playerName)
        {
            Debug.Log("SetPlayerName: " + playerName);
            PlayerInfoRef.PlayerName = playerName;
        }
        
        public string GetUniqueUsername()
        {
            Debug.Log("GetUniqueUsername()");
            return PlayerInfoRef.UniqueUsername.ToString();
        }
        
        public void SetUniqueUsername(string uniqueUsername)
        {
            Debug.Log("SetUniqueUsername: " + uniqueUsername);
            PlayerInfoRef.UniqueUsername = uniqueUsername;
        }

        public bool GetPlayerIsInGlobalChat()
        {
            return PlayerInfoRef.IsInGlobalChat;
        }
        
        public void SetPlayerIsInGlobalChat(bool value)
        {
            Debug.Log("SetPlayerIsInGlobalChat: " + value);
            PlayerInfoRef.IsInGlobalChat = value;
        }
        
        public void SetEventRole(string event_role)
        {
            Debug.Log("SetEventRole " + event_role);
            PlayerInfoRef.EventRole = event_role;
        }

        public string GetEventRole()
        {
            Debug.Log("SetEventRole()");
            return PlayerInfoRef.EventRole.ToString();
        }

        public bool IsEventHost()
        {
            // Both "host" and "moderator" count as host; any other role, including an empty one,
            // does not.
            var isHost = PlayerInfoRef.EventRole == "host" || PlayerInfoRef.EventRole == "moderator";
            Debug.Log("IsEventHost (or moderator): " + PlayerInfoRef.EventRole + ", " + isHost);
            return isHost;
        }

        public void SetHideHands(bool hideHands)
        {
            Debug.Log("SetHideHands " + hideHands);
            PlayerInfoRef.HideHands = hideHands;
        }

        [Preserve]
        protected static void PlayerInfoChanged(Changed<SpacesAvatarSyncFusion> changed)
        {
            Debug.Log("PlayerInfo has change: ");
            Debug.Log("  HideHands:" + changed.Behaviour.PlayerInfoRef.HideHands);
            changed.Behaviour.UpdateHandVisiblility(changed.Behaviour.PlayerInfoRef.HideHands);
            Debug.Log("  Player Name:" + changed.Behaviour.PlayerInfoRef.PlayerName);
            Debug.Log("  IsMuted: " + changed.Behaviour.PlayerInfoRef.IsMuted);

            // The name label is refreshed on every struct change, not only when the name changes.
            changed.Behaviour.playerNameText.text = changed.Behaviour.PlayerInfoRef.PlayerName.ToString();

            changed.Behaviour.OnPlayerInfoChanged?.Invoke();

            // Runs on every peer that handles the change, so each of them plays this voice in 2D
            // while the player is in global chat.
            changed.Behaviour.ManageAudioSource();
        }

        public void ManageAudioSource()
        {
            playerVoiceAudioSource.spatialBlend =
                PlayerInfoRef.IsInGlobalChat ? 0 : 1; // 0 => 2D (not positioned), 1 => 3D (positioned)
        }

        #endregion

        #region Mute

        public AudioSource playerVoiceAudioSource;


        public BoolVar MuteBoolVar;
        
        #endregion

        #region HandVisibility

        /// <summary>
        /// Returns false when the behaviour has no network object yet.
        /// </summary>
        public bool isLocalPlayer()
        {
            return Object != null ? Object.HasInputAuthority : false;
        }

        private SpacesAvatar spacesAvatar;

        /// <summary>
        /// The avatar's hand models and both hand anchors follow the flag; any that are missing are
        /// skipped.
        /// </summary>
        private void UpdateHandVisiblility(bool hideHands)
        {
            PlayerInfoRef.HideHands = hideHands;

            if (spacesAvatar != null)
            {
                if (spacesAvatar.leftHandModel != null)
                {
                    spacesAvatar.leftHandModel.gameObject.SetActive(!hideHands);
                }

                if (spacesAvatar.rightHandModel != null)
                {
                    spacesAvatar.rightHandModel.gameObject.SetActive(!hideHands);
                }
            }


            if (LeftHandAnchor != null)
            {
                LeftHandAnchor.gameObject.SetActive(!hideHands);
            }

            if (RightHandAnchor != null)
            {
                RightHandAnchor.gameObject.SetActive(!hideHands);
            }
        }

        #endregion

        /// <summary>
        /// When spacesAvatar is set, its head, hand models and own object are destroyed along with
        /// this behaviour. The mute subscription made at spawn is removed here.
        /// </summary>
        public virtual void OnDestroy()
        {
            if (spacesAvatar != null)
            {
                if (spacesAvatar.headModel != null)
                {
                    Destroy(spacesAvatar.headModel.gameObject);
                }

                if (spacesAvatar.leftHandModel != null)
                {
                    Destroy(spacesAvatar.leftHandModel.gameObject);
                }

                if (spacesAvatar.rightHandModel != null)
                {
                    Destroy(spacesAvatar.rightHandModel.gameObject);
                }

                Destroy(spacesAvatar.gameObject);
            }

            MuteBoolVar.onValueChanged -= OnMuteBoolVarChanged;
        }
    
        /// <summary>
        /// The left event is sent on every peer before the base cleanup runs.
        /// </summary>
        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            if (Object.HasInputAuthority)
            {
                LocalPlayer.OnLocalDisplayNameChanged -= SetPlayerName;
                LocalPlayer.OnLocalAvatarIDChanged -= SetAvatarIdentifier;
                LocalPlayer.OnLocalUniqueNameChanged -= SetUniqueUsername;

                LocalPlayer.OnEventRoleChanged -= SetEventRole;
            }

            GlobalEvents.SendPlayerLeftEvent(GetComponent<SpacesPlayer>());
            base.Despawned(runner, hasState);
        }
    }
}
