/*
 * Editor-created asset that gathers settings for one deployment: UI colors, the start room with
 * its load mode and player pose, and a list of selectable rooms. It also holds asset bundle and
 * backend locations, branding, login options, and permission flags for guests, moderators and
 * participants. Networking and chat options and URLs for launching and closing the app complete
 * it. It only holds data for other code to read. The initializers set values for new assets;
 * values saved in an existing asset take their place.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Spaces
{
    [CreateAssetMenu(fileName = "CustomizationSetting", menuName = "Spaces/CustomizationSetting", order = 1)]
    public class CustomizationSetting : ScriptableObject
    {
        [Header("Design Settings")]
        public Color primaryButtonColor = new Color32(38, 209, 105, 255);
        public Color primaryButtonTextColor = Color.black;

        public Color secondaryButtonColor = new Color32(38, 209, 105, 255);
        public Color secondaryButtonTextColor = Color.white;
        
        /// <summary>
        /// An alpha of 0.8 leaves the background 20% see-through.
        /// </summary>
        public Color mainBackgroundColor = new Color(0.15f, 0.15f, 0.15f, 0.8f);
        public Color mainForegroundColor = new Color32(255, 255, 255, 255);

        [Header("Start Room")]
        public string startRoom;
        /// <summary>
        /// The start room has its own load mode, just as each RoomEntry below has.
        /// </summary>
        public AssetBundleLoader.LoadMode startRoomLoadMode;

        public Pose playerStartPose;

        [System.Serializable]
        public struct RoomEntry
        {
            public string label;
            public string roomName;
            public Sprite preview;
            public AssetBundleLoader.LoadMode assetBundleLoadMode;
        }

        public List<RoomEntry> rooms;

        [Header("Asset Bundle Loading (classic)")]
        public string roomAssetBundleBaseURL;

        [Header("CI Settings")]
        public Sprite footerLogo;

        public RPM_BuiltInAvatarList builtinAvatarList;

        public string campusName = "Awesome Campus Name";
        public string campusAssetBundleIdentifier = "identifier";
        
        [Header("Campus")]
        public bool hasMainCampus;
        public Texture campusImage;
        
        [Header("Spaces Platform")]
        public bool useSpacesPlatform = true;
        
        [Tooltip("Server URL with (with trailing /)")]
        public string ServerBaseURL = "https://backend.example/api/v1/";

        [Tooltip("Authorization Token used to access backend while not logged in (Guest Login)")]
        public string defaultAuthToken;

        [Tooltip("Use Campus assigned in the backend, instead of the one set here.")]
        public bool useOrgCampus = true;

        /// <summary>
        /// Header and Tooltip both attach to the field below. The tooltip describes the field, and
        /// the header starts the Login section.
        /// </summary>
        [Tooltip("If Event User Login is active this will be the first screen to appear")]
        [Header("Login")]
        public bool showEventUserLogin;
        
        [Tooltip("If Event User and App User logins are active the screen will be linked to each other.")]
        public bool showAppUserLogin = true;
        [Tooltip("Show Guest login on App User login screen. (Not shown on Event User login screen).")]
        public bool allowGuestLogin = true;

        [Header("Guest Settings")]
        public bool showMediathekForGuests;
        public bool showWorkspacesForGuests;
        public bool allowEditModeForGuests;

        [Tooltip("Enter Event Campus on startup / after login")]
        [Header("Event Settings")]
        public bool autoEnterCampus;
        
        /// <summary>
        /// Moderator and participant permissions are independent flags, so enabling a feature for
        /// one role does not enable it for the other.
        /// </summary>
        public bool allowEditModeForModerators;
        public bool showWorkspacesForModerators;
        public bool showContentForModerators;

        public bool allowEditModeForParticipants;
        public bool showMediathekForParticipants;
        public bool allowMediaUploadForParticipants;
        public bool showWorkspacesForParticipants;
        public bool showContentForParticipants;
        public bool allowFlightModeForParticipants;
        public bool allowChangeNameForParticipants;
        public bool allowScreensharingForParticipants;

        [Tooltip("When disabled, only hosts can send global messages to everyone in the event")]
        public bool enableEventChatForParticipants;

        [Header("Networking")]
        [Tooltip("Prepended to the network room name")]
        public string networkRoomPrefix = "";
        [Tooltip("When enabled, players can send messages to participants of the same event")]
        public bool enableEventChat = true;

        [Header("Build Settings - not implemented yet")]
        public string appName;
        public string applicationBundleIdentifier;
        public string appVersion;

        [Header("Other")]
        [Tooltip("Custom URL protocol to launch app from browser, e.g. \"melritec-spaces://\"")]
        public string customURLProtocol = "melritec-spaces://";
        [Tooltip("The URL loaded when the App is closed. WebGL only.")]
        public string loadOnCloseURL = "https://homepage.example/";
    }
}
