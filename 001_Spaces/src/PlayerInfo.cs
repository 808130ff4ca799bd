/*
 * Drives one player entry in a player list. ConnectToPlayer binds the entry to a
 * SpacesAvatarSyncFusion and sets up its controls one way for the local player and another way for
 * everyone else. It then subscribes to that avatar's OnPlayerInfoChanged and, after a short delay,
 * calls UpdatePlayerInfo to fill in the name, mute sprites and global voice chat display. Later
 * avatar changes rerun UpdatePlayerInfo, and the local entry also follows push-to-talk changes.
 * OnDestroy removes both subscriptions. ConnectToPlayer must run before UpdatePlayerInfo,
 * SetPlayerIsInGlobalChat or OnOpenChat, because all three read the avatar it stores.
 */
using System;
using Cysharp.Threading.Tasks;
using Spaces.Chat;
using Spaces.Voice;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class PlayerInfo : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI nameObject;
    [SerializeField] private GameObject audioSpriteMuted;
    [SerializeField] private GameObject audioSpriteUnmuted;
    [SerializeField] private MicrophoneDisplay localMicInfo;
    [SerializeField] private GameObject isHostIcon;
    [SerializeField, FormerlySerializedAs("globalChatBoolVarDisplay")]
    private BoolVarToggleDisplay globalVoiceChatBoolVarDisplay;
    [SerializeField, FormerlySerializedAs("globalChatToggle")]
    private Toggle globalVoiceChatToggle;
    [SerializeField, FormerlySerializedAs("openPrivateChat")]
    private Button openPrivateTextChatButton;

    private Spaces.SpacesAvatarSyncFusion spacesAvatarSync;
    private ChatController chatController;

    /// <summary>
    /// Copies the avatar's networked state into the UI. The two mute sprites are optional and are
    /// set from the same flag with opposite values, so exactly one shows when both are assigned.
    /// The name text and the global voice chat display are always written.
    /// </summary>
    public void UpdatePlayerInfo()
    {
        if (audioSpriteMuted != null)
        {
            audioSpriteMuted.SetActive(spacesAvatarSync.GetPlayerIsMuted());
        }

        if (audioSpriteUnmuted != null)
        {
            audioSpriteUnmuted.SetActive(!spacesAvatarSync.GetPlayerIsMuted());
        }

        nameObject.text = spacesAvatarSync.GetPlayerName();
        globalVoiceChatBoolVarDisplay.UpdateDisplay(spacesAvatarSync.GetPlayerIsInGlobalChat());
    }

    /// <summary>
    /// The caller does not wait for this method, and the method finishes after the delay below, so
    /// the entry is filled in a moment after this call returns.
    /// </summary>
    public async void ConnectToPlayer(Spaces.SpacesAvatarSyncFusion spacesAvatarSync)
    {
        this.spacesAvatarSync = spacesAvatarSync;

        // setup for other players
        if (!this.spacesAvatarSync.isLocalPlayer())
        {
            // For a remote player the mic toggle, the mute syncing and the global chat controls
            // are switched off, so this entry only displays that player's state. The private chat
            // button is offered instead.
            localMicInfo.GetComponent<Toggle>().interactable = false;
            localMicInfo.DontUpdateFromMuteBoolVar();
            globalVoiceChatToggle.enabled = false;
            globalVoiceChatBoolVarDisplay.enabled = false;
            openPrivateTextChatButton.gameObject.SetActive(true);
            openPrivateTextChatButton.onClick.AddListener(OnOpenChat);
        }
        else
        {
            // The local player's own entry gets a private chat button only when the chat
            // controller permits messaging oneself.
            if (Singleton<ChatController>.Instance.AllowSelfMessage)
            {
                openPrivateTextChatButton.gameObject.SetActive(true);
                openPrivateTextChatButton.onClick.AddListener(OnOpenChat);
            }
            else
            {
                openPrivateTextChatButton.gameObject.SetActive(false);
            }

            // The mic toggle is locked while push-to-talk is on. This subscription keeps that lock
            // in step and is removed in OnDestroy.
            PushToTalkController.pushToTalkEnabledChanged += OnPushToTalkChanged;
            localMicInfo.GetComponent<Toggle>().interactable = !PushToTalkController.PushToTalkEnabled;

            // Shows the muted sprite at once for a locally muted mic, before the delayed
            // UpdatePlayerInfo runs.
            if (localMicInfo.muteBool.Value && audioSpriteMuted != null)
            {
                audioSpriteMuted.SetActive(true);
            }
        }

        if (isHostIcon != null)
        {
            isHostIcon.SetActive(spacesAvatarSync.IsEventHost());
        }

        // Subscribing before the delay means changes that arrive during the wait still reach the
        // entry.
        spacesAvatarSync.OnPlayerInfoChanged += UpdatePlayerInfo;
        // for microphone synchronization from network we need to await a little at this point
        // so that all variables are already set.
        await UniTask.Delay(100);
        // The entry may have been destroyed during the wait.
        if (this == null) return;

        // initialize
        UpdatePlayerInfo();
    }

    private void OnPushToTalkChanged()
    {
        localMicInfo.GetComponent<Toggle>().interactable = !PushToTalkController.PushToTalkEnabled;
    }

    public void SetPlayerIsInGlobalChat(bool value)
    {
        spacesAvatarSync.SetPlayerIsInGlobalChat(value);
    }

    /// <summary>
    /// spacesAvatarSync is still null if ConnectToPlayer never ran. Remote entries never added the
    /// push-to-talk handler, and removing a handler that was never added does nothing.
    /// </summary>
    public void OnDestroy()
    {
        if (spacesAvatarSync != null)
        {
            spacesAvatarSync.OnPlayerInfoChanged -= UpdatePlayerInfo;
        }

        PushToTalkController.pushToTalkEnabledChanged -= OnPushToTalkChanged;
    }

    /// <summary>
    /// Opens the text chat aimed at this entry's player, whom the chat controller looks up by
    /// unique username.
    /// </summary>
    public void OnOpenChat()
    {
        Singleton<ChatController>.Instance.ChatVisible = true;
        ChatUserInfo userInfo = Singleton<ChatController>.Instance.GetUserinfo(spacesAvatarSync.GetUniqueUsername());
        Singleton<ChatController>.Instance.SetMessageTargetToUser(userInfo);

        // ChatVisible shows the chat panel on every rig; in VR the parent PlayerMenu is opened
        // with it, and that call expects one to exist above this entry.
        if (Spaces.SpacesRigManager.Instance.CurrentRigType == Spaces.SpacesPlayerRigType.VR)
        {
            GetComponentInParent<Spaces.PlayerMenu>().OpenChatPanel();
        }

        // Input focus is requested only after the panel is visible and the message target is set.
        Singleton<ChatController>.Instance.RequestInputFocus();
    }
}
