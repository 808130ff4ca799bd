using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;

using UnityEngine.XR.Management;

using TMPro;


using PlayFab;
using PlayFab.ClientModels;

using Melritec.Users;
using Melritec.Spaces.Platform;

using Pritatec;

using Spaces.Common.HoloToolKit.UnityPlayCommon;

using Spaces.Common;

using Spaces.UI;

using Battlehub.RTEditor;

using CurvedUI;

using UnityWeld.Binding;

using Utilities.Extensions;

using ReadyPlayerMe;
using ReadyPlayerMe.Core;
using ReadyPlayerMe.AvatarLoader;

using SyraLix.Heritage;

using static Melritec.Spaces.Platform.ServerCommunicationCore;

using Spaces.Fusion;

using Melritec.Spaces;

using SyraLix.Multiplayer;
using Melritec.Spaces.SDK;

using Unity.XR.CoreUtils;

using Photon.Voice.Fusion;
using Fusion;
using Fusion.XR.Shared;
using Fusion.XR.Shared.Rig;

using WebXR;

using PlayerController = Spaces.PlayerController;

namespace Spaces {

    // Loads and switches Rooms/Locations/Campuses

    [RequireComponent(typeof(AssetBundleLoader))]
    public class RoomController : MonoBehaviour {

        /// <summary>
        /// Start shows its start or main menu when no target is stored, and EnterRoutine closes the
        /// main menu once a room has loaded.
        /// </summary>
        public StartMenuUI startMenu;
        public FirstTimeUserHelpUI firstTimeUserHelpUI;
        public GameObject desktopCanvas;
        /// <summary>
        /// ShowLoadMessage activates this panel and writes into messageText for any non-empty
        /// message, and deactivates it for null or empty.
        /// </summary>
        public GameObject loadingRoomUI;

        public TMP_Text messageText;

        /// <summary>
        /// Static, so other code can query it without a reference. Start sets it false before
        /// loading a stored target, EnterRoutine sets it false after a successful load, and
        /// GetCurrentRoomInfo and IsInRoom report nothing while it is true.
        /// </summary>
        public static bool InStartroom { get; private set; } = true;

        public bool IsMultiUser => isMultiUser;

        /// <summary>
        /// LoadStartRoomRoutine records the start room name and load mode it used, so
        /// ReloadStartRoomIfNecessary can compare them with the values saved in PlayerPrefs.
        /// </summary>
        public string startRoom;
        public AssetBundleLoader.LoadMode startRoomAssetBundleLoadMode;

        /// <summary>
        /// Name of the scene loaded last. The next load destroys that scene's root objects. It
        /// stays null until the first room or start room has loaded.
        /// </summary>
        private string currentRoomScene;

        private bool isMultiUser = false;

        /// <summary>
        /// Holds the running GotoStartroomRoutine. GotoStartroom starts a new one only while this
        /// is null, so repeated calls during a transition do not queue more scene reloads.
        /// </summary>
        private Coroutine startRoomLoadRoutine;

        /// <summary>
        /// Bundle handles are kept so that the next bundle load, leaving the room, or destruction
        /// can unload them with Unload(true).
        /// </summary>
        private AssetBundle roomAssetBundle;
        private AssetBundle startRoomAssetBundle;
        private AssetBundle prefabAssetBundle;

        public PlayerSpawner playerSpawner;
        public string syncVarSyncerPrefabName;

        public Transform startMenuTransform;
        public GameObject SyncvarSyncerPrefab;
        public GameObject WorkspaceSyncerPrefab;
        public GameObject BackupFloorPlane;

        /// <summary>
        /// Set by the first Awake. Later instances destroy their GameObject instead.
        /// </summary>
        public static RoomController instance;

        /// <summary>
        /// Raised by EnterRoutine just after it leaves the previous room and before any scene
        /// loading starts.
        /// </summary>
        public event Action OnStartLoading;
        public event Action OnSceneLoaded;
        /// <summary>
        /// Receives the network room name. In single-user or offline mode "-single" is appended to
        /// it.
        /// </summary>
        public event Action<string> OnRoomLoaded;
        /// <summary>
        /// Raised in single-user mode every time, and in multi-user mode only when this client was
        /// the only player at connect time.
        /// </summary>
        public event Action OnNewRoomLoaded;
        public event Action OnStartroomLoaded;

        /// <summary>
        /// Raised at the end of every LeaveRoom call, whether or not a network session was left.
        /// </summary>
        public event Action OnRoomLeft;
        /// <summary>
        /// Raised before the screen fades out, both when a bundle scene is about to replace the
        /// current one and when going back to the start room.
        /// </summary>
        public event Action OnRoomLeaving;

        /// <summary>
        /// Prevents EnterRoutine from running twice at once, and keeps ReloadStartRoomIfNecessary
        /// from starting a reload while a load is in progress.
        /// </summary>
        private bool isLoading = false;
        public bool IsLoading => isLoading;

        /// <summary>
        /// Coroutines cannot return a value, so LoadSceneFromAssetBundle and LoadLocalRoomRoutine
        /// write their outcome here and their callers read it after yielding on them.
        /// </summary>
        private bool loadingSuccessful = false;

        /// <summary>
        /// True when the Fusion session reported a player count of 1 right after this client
        /// connected.
        /// </summary>
        private bool isFirstUser;



        /// <summary>
        /// When this is non-empty, EnterRoutine uses it as the Fusion room name in multi-user mode
        /// in place of the computed name, so every location shares one session.
        /// </summary>
        [field: Header("Fusion settings")]
        [Tooltip("Set to non-empty string to override network room name. Ignores location/space/customization settings.")]
        [SerializeField] private string overrideNetworkRoomName = "";

        /// <summary>
        /// Serialized with JsonUtility, so only its public fields take part in the invite string.
        /// </summary>
        [Serializable]
        public class RoomInviteInfo {
            public RoomType roomType;
            public string identifier;  // asset bundle / workspace identifier
            public string assetBundleIdentifier;  // only used for workspaces
            public bool isMultiUser;
            public string sessionSuffix;  // Optional session suffix for session-specific networking

            /// <summary>
            /// Produces "ROOM_INVITE|" followed by the JSON of all fields. FromInviteString
            /// reverses this.
            /// </summary>
            public string ToInviteString () {
                return "ROOM_INVITE|" + JsonUtility.ToJson(this);
            }

            /// <summary>
            /// Returns null when the prefix is missing or when JsonUtility throws while parsing the
            /// remainder, and logs an error in the second case.
            /// </summary>
            public static RoomInviteInfo FromInviteString (string inviteString) {
                if (!inviteString.StartsWith("ROOM_INVITE|")) {
                    return null;
                }

                // Cuts off exactly the prefix. For "ROOM_INVITE|{...}" the JSON part "{...}"
                // remains.
                string jsonData = inviteString.Substring("ROOM_INVITE|".Length);
                try {
                    return JsonUtility.FromJson<RoomInviteInfo>(jsonData);
                } catch (Exception e) {
                    Debug.LogError("Failed to parse room invitation: " + e.Message);
                    return null;
                }
            }

            /// <summary>
            /// Content is shown as "location". Other types use their lower-cased enum name, so a
            /// Workspace invite with identifier "lab" reads "workspace: lab".
            /// </summary>
            public string GetDisplayName () {
                return $"{(roomType == RoomType.Content ? "location" : roomType.ToString().ToLower())}: {identifier}";
            }

            /// <summary>
            /// The default branch is reached only by enum values outside the two declared ones.
            /// </summary>
            public string GetRoomTypeName () {
                switch (roomType) {
                    case RoomType.Content: return "location";
                    case RoomType.Workspace: return "workspace";
                    default: return "room";
                }
            }
        }

        public enum RoomType {
            Content,  // content/location via asset bundle
            Workspace // workspace
        }

        /// <summary>
        /// Singleton guard: the first instance keeps the static reference, and any later one
        /// destroys its whole GameObject.
        /// </summary>
        public void Awake () {
            if (instance == null) {
                instance = this;
            } else {
                Destroy(gameObject);
            }
        }

        void OnEnable () {
            // ReloadRoom runs only while this component is enabled. OnDisable removes the handler,
            // so a disabled or destroyed controller receives no reload requests.
            SpacesHelper.OnReloadRoomCallback += ReloadRoom;
        }

        void OnDisable () {
            SpacesHelper.OnReloadRoomCallback -= ReloadRoom;
        }

        InfoPopup infoPopup;

        /// <summary>
        /// Unity runs Start as a coroutine. Nothing is loaded until the rig manager reports that
        /// the player rig is initialized.
        /// </summary>
        public IEnumerator Start () {
            infoPopup = FindObjectOfType<InfoPopup>();
            // An empty message hides the loading panel.
            ShowLoadMessage("");

            // The helper carries the multi-user choice across the scene reload that EnterRoom and
            // EnterWorkspace trigger, because this component is a new instance after it.
            isMultiUser = RoomLoadingHelper.Instance.isMultiUser;

            yield return SpacesRigManager.WaitUntilRigInitializedCoroutine();

            // Check if the RoomLoadingHelper has saved network & asset bundle names to load
            if (RoomLoadingHelper.Instance.loadRoomOnStartup == true) {
                // Set AssetBundle URL from CoreCustomization
                if (CustomizationLoader.Instance != null) {
                    // The base URL has to be set before EnterRoutine or EnterWorkspaceRoutine asks
                    // the loader for a bundle.
                    CustomizationSetting cs = CustomizationLoader.Instance.customizationSetting;
                    GetComponent<AssetBundleLoader>().bundleBaseURL = cs.roomAssetBundleBaseURL;
                }

                // Load / connect to target space and/or workspace

                InStartroom = false;
                // A stored workspace identifier takes precedence. EnterRoom clears it, so a
                // location stored after a workspace is not loaded as that workspace.
                if (!string.IsNullOrEmpty(RoomLoadingHelper.Instance.workspaceIdentifierToLoad)) {
                    yield return EnterWorkspaceRoutine(RoomLoadingHelper.Instance.workspaceIdentifierToLoad, RoomLoadingHelper.Instance.asset_bundle_identifier);
                } else {
                    yield return EnterRoutine(RoomLoadingHelper.Instance.networkRoomName, RoomLoadingHelper.Instance.assetBundleName, RoomLoadingHelper.Instance.assetBundleLoadMode);
                }
                // Cleared once the stored target has been handled, so a later reload of the main
                // scene falls back to the start room unless a new target has been stored.
                RoomLoadingHelper.Instance.loadRoomOnStartup = false;
            } else {
                // Event participants and moderators skip the start room when the customization
                // enables auto-entry to the campus. EnterCampus then stores the campus and reloads
                // the scene.
                if (CustomizationLoader.Instance.customizationSetting.autoEnterCampus && (LocalPlayer.IsEventParticipant || LocalPlayer.IsEventModerator)) {
                    LocalPlayer.HasLoggedIn = true;
                    EnterCampus();
                } else {

                    InStartroom = true;
                    yield return LoadStartRoomRoutine();

                    Debug.Log("ShowStartOrMainMenu");
                    yield return startMenu.ShowStartOrMainMenu();
                }
            }

            // This only informs the user. Loading has already been attempted by this point
            // whatever the reachability.
            if (Application.internetReachability == NetworkReachability.NotReachable) {
                Debug.Log("Internet connection not available");

                infoPopup.ShowText("No internet connection available.", 5f);
            } else {
                Debug.Log("Internet connection present.");
            }
        }

        /// <summary>
        /// A start room chosen through PlayerPrefs applies only when the customization uses the
        /// Spaces platform. Otherwise the customization's own startRoom is used.
        /// </summary>
        public string GetStartroomAssetBundleName () {
            CustomizationSetting cs = CustomizationLoader.Instance.customizationSetting;

            if (cs.useSpacesPlatform && PlayerPrefs.HasKey("Spaces.StartRoomAssetBundleName")) {
                return PlayerPrefs.GetString("Spaces.StartRoomAssetBundleName");
            } else {
                return cs.startRoom;
            }
        }
        /// <summary>
        /// Tests the name key, not the mode key, so a saved name without a saved mode gives the
        /// enum value for 0.
        /// </summary>
        public AssetBundleLoader.LoadMode GetStartroomAssetBundleLoadMode () {
            CustomizationSetting cs = CustomizationLoader.Instance.customizationSetting;

            if (cs.useSpacesPlatform && PlayerPrefs.HasKey("Spaces.StartRoomAssetBundleName")) {
                return (AssetBundleLoader.LoadMode)PlayerPrefs.GetInt("Spaces.StartRoomLoadMode", 0);
            } else {
                return cs.startRoomLoadMode;
            }
        }

        /// <summary>
        /// Loads the start room scene with the same two loaders as EnterRoutine, but does not
        /// connect to any network session.
        /// </summary>
        IEnumerator LoadStartRoomRoutine () {
            ShowLoadMessage("Loading startroom...", "Startroom");
            isLoading = true;

            startRoom = GetStartroomAssetBundleName();
            startRoomAssetBundleLoadMode = GetStartroomAssetBundleLoadMode();

            if (startRoomAssetBundleLoadMode == AssetBundleLoader.LoadMode.BuiltIn) {
                yield return StartCoroutine(LoadLocalRoomRoutine(startRoom));
            } else {
                yield return StartCoroutine(LoadSceneFromAssetBundle(startRoom, startRoomAssetBundleLoadMode));
            }

            ShowLoadMessage(null);
            isLoading = false;

            // The backup floor plane stays active when the start room failed to load. The player
            // is placed at the start position either way.
            if (playerSpawner != null) {
                if (loadingSuccessful) {
                    BackupFloorPlane.SetActive(false);
                }
                playerSpawner.SetPlayerToStartPosition();
            }

            OnStartroomLoaded?.Invoke();
        }

        /// <summary>
        /// Reloads only when the player is idle in the start room, both PlayerPrefs keys exist, and
        /// the saved name or mode differs from what was loaded last.
        /// </summary>
        public void ReloadStartRoomIfNecessary () {
            if (InStartroom && !isLoading && PlayerPrefs.HasKey("Spaces.StartRoomAssetBundleName") && PlayerPrefs.HasKey("Spaces.StartRoomLoadMode")) {

                if (startRoom != PlayerPrefs.GetString("Spaces.StartRoomAssetBundleName") || (int)startRoomAssetBundleLoadMode != PlayerPrefs.GetInt("Spaces.StartRoomLoadMode")) {
                    Debug.Log("Startroom has changed with new content in ContentListManager. Reloading!", this);
                    GotoStartroom();
                }
            }
        }

        /// <summary>
        /// roomName does not change the displayed text.
        /// </summary>
        void ShowLoadMessage (string msg, string roomName = null) {
            if (msg != null && msg.Length > 0) {
                loadingRoomUI.SetActive(true);
                messageText.text = msg;
            } else {
                loadingRoomUI.SetActive(false);
            }
        }

        /// <summary>
        /// Unlike EnterRoom, this loads in place through EnterRoutine without reloading the main
        /// scene, and it adds no network room prefix.
        /// </summary>
        public void EnterSeminar (string seminarCode, string normcoreRoomName, string roomBundleName, AssetBundleLoader.LoadMode assetBundleLoadMode) {
            Debug.Log("Entering Session: " + normcoreRoomName + ", Room AssetBundle: " + roomBundleName);

            StartCoroutine(EnterSeminarRoutine(seminarCode, normcoreRoomName, roomBundleName, assetBundleLoadMode));
        }

        IEnumerator EnterSeminarRoutine (string seminarCode, string normcoreRoomName, string roomBundleName, AssetBundleLoader.LoadMode assetBundleLoadMode) {
            yield return EnterRoutine(normcoreRoomName, roomBundleName, assetBundleLoadMode);
        }

        /// <summary>
        /// Session selection order: a non-empty event room token wins when useEventGrouping is set
        /// and the user is an event user, then a non-empty sessionSuffix, then no suffix. The
        /// identifier serves as both the network room name and the bundle name.
        /// </summary>
        public void EnterLocation (string assetBundleIdentifier, bool multiUser, string sessionSuffix = null, bool useEventGrouping = false) {
            if (useEventGrouping) {
                // Check if user has a predetermined event room token
                if (LocalPlayer.IsEventUser &&
                    LocalPlayer.Instance.LocalAppUser.event_user.event_room_token != null &&
                    LocalPlayer.Instance.LocalAppUser.event_user.event_room_token != "") {

                    string roomToken = LocalPlayer.Instance.LocalAppUser.event_user.event_room_token;
                    Debug.Log($"EnterRoom found event_room_token. Sending user to their predetermined room instance: {roomToken}");

                    // Use the assigned room instance token as session suffix
                    EnterRoom(assetBundleIdentifier, assetBundleIdentifier, AssetBundleLoader.LoadMode.OnlinePlatform, multiUser, null, roomToken);
                    return;
                }
            }

            if (sessionSuffix != null && sessionSuffix != "") {
                Debug.Log($"EnterLocation({assetBundleIdentifier} multiUser: {multiUser}, sessionSuffix: {sessionSuffix})");
                EnterRoom(assetBundleIdentifier, assetBundleIdentifier, AssetBundleLoader.LoadMode.OnlinePlatform, multiUser, null, sessionSuffix);
                return;
            }

            EnterRoom(assetBundleIdentifier, assetBundleIdentifier, AssetBundleLoader.LoadMode.OnlinePlatform, multiUser);
        }

        /// <summary>
        /// Builds the network name as prefix plus room name plus an optional "-suffix". With prefix
        /// "p-", room "hall" and suffix "7" this gives "p-hall-7". It then stores everything for
        /// Start and reloads the main scene.
        /// </summary>
        public void EnterRoom (string networkRoomName, string assetBundleName, AssetBundleLoader.LoadMode assetBundleLoadMode, bool multiUser, string spawnLocation = null, string sessionSuffix = null) {
            isMultiUser = multiUser;

            Debug.Log("EnterRoom, NetworkRoom: " + networkRoomName + ", Room AssetBundle: " + assetBundleName + ", LoadMode: " + assetBundleLoadMode);

            string networkRoomPrefix = CustomizationLoader.Instance.customizationSetting.networkRoomPrefix;
            string newNetworkRoomName = networkRoomPrefix + networkRoomName;

            // Add session suffix if provided
            if (!string.IsNullOrEmpty(sessionSuffix)) {
                newNetworkRoomName = $"{newNetworkRoomName}-{sessionSuffix}";
            }

            Debug.Log("  -- Save target location and initiate reload ");
            // All of these are read by Start, ReloadRoomRoutine, GetCurrentRoomInfo and IsInRoom
            // after the scene reload.
            RoomLoadingHelper.Instance.networkRoomName = newNetworkRoomName;
            RoomLoadingHelper.Instance.assetBundleName = assetBundleName;
            RoomLoadingHelper.Instance.asset_bundle_identifier = assetBundleName;
            RoomLoadingHelper.Instance.assetBundleLoadMode = assetBundleLoadMode;
            RoomLoadingHelper.Instance.workspaceIdentifierToLoad = null;
            RoomLoadingHelper.Instance.loadRoomOnStartup = true;
            RoomLoadingHelper.Instance.spawnLocation = spawnLocation;
            RoomLoadingHelper.Instance.isMultiUser = multiUser;
            RoomLoadingHelper.Instance.sessionSuffix = sessionSuffix;

            // Passing true keeps loadRoomOnStartup set, so the reloaded scene enters this target
            // instead of showing the start room.
            GotoStartroom(true);
        }

        /// <summary>
        /// Stores a workspace target for Start. The bundle identifier may be null, in which case
        /// EnterWorkspaceRoutine fetches it from the platform.
        /// </summary>
        public void EnterWorkspace (string workspace_identifier, string asset_bundle_identifier, bool multiUser) {
            isMultiUser = multiUser;

            Debug.Log("EnterWorkspace, workspace_identifier: " + workspace_identifier + ", asset_bundle_identifier: " + asset_bundle_identifier);
            Debug.Log("  -- Save target location and inítiate reload ");
            RoomLoadingHelper.Instance.workspaceIdentifierToLoad = workspace_identifier;
            // With assetBundleName null and workspaceIdentifierToLoad set, Start takes the
            // workspace path.
            RoomLoadingHelper.Instance.assetBundleName = null;
            RoomLoadingHelper.Instance.asset_bundle_identifier = asset_bundle_identifier;
            RoomLoadingHelper.Instance.loadRoomOnStartup = true;
            RoomLoadingHelper.Instance.isMultiUser = multiUser;
            RoomLoadingHelper.Instance.sessionSuffix = null; // Workspaces don't use session suffixes

            GotoStartroom(true);
        }

        /// <summary>
        /// Resolves a missing bundle identifier from the platform, then enters a network room named
        /// "ws-" plus the workspace identifier. That name gets no customization prefix, and the
        /// bundle loads in Workspace mode.
        /// </summary>
        IEnumerator EnterWorkspaceRoutine (string workspace_identifier, string asset_bundle_identifier) {
            if (asset_bundle_identifier == null) {
                Debug.Log("Fetching AssetBundleIdentifier for workspace: " + workspace_identifier);
                // The callback writes into the captured parameter, so the value is available once
                // req.isDone becomes true.
                ServerCommunicationCore.PlatformRequest req = SpacesPlatformClient.instance.GetSingleWorkspaceInfo((messageObj) => {
                    if (messageObj.workspace != null) {
                        asset_bundle_identifier = messageObj.workspace.asset_bundle_identifier;
                    }
                }, null, workspace_identifier);

                yield return new WaitUntil(() => req.isDone);

                // A non-200 response or an empty identifier abandons the entry and returns to the
                // start room with the stored target cleared.
                if (req.webRequest.responseCode != 200 || string.IsNullOrEmpty(asset_bundle_identifier)) {
                    Debug.LogWarning("Failed to fetch AssetBundleIdentifier for Workspace: " + workspace_identifier);
                    GotoStartroom(false);
                    yield break;
                }
                Debug.Log("Got AssetBundleIdentifier: " + asset_bundle_identifier);
            }

            Debug.Log("Workspace Identifier: " + workspace_identifier);
            yield return EnterRoutine("ws-" + workspace_identifier, asset_bundle_identifier, AssetBundleLoader.LoadMode.Workspace);

            // Runs only when EnterRoutine loaded the scene. A failed load has already started the
            // return to the start room.
            if (loadingSuccessful) {
                WorkspaceController.Instance.workspaceIdentifier = workspace_identifier;

                // Saved workspace state is restored and a WorkspaceSyncer spawned only when none
                // exists in the scene yet. If one is already present, this client does not reload
                // the state.
                if (FindObjectOfType<WorkspaceSyncer>() == null) {
                    Debug.Log("Restore Workspace state");

                    FindObjectOfType<NetworkRunner>().Spawn(WorkspaceSyncerPrefab);
                    WorkspaceController.Instance.LoadOnline();
                }
            }
        }

        /// <summary>
        /// Main entry sequence: leave the old session, load the scene, fail back to the start room
        /// if loading failed, tidy the scene, place the player, then connect in single or shared
        /// mode and register scene NetworkObjects.
        /// </summary>
        IEnumerator EnterRoutine (string networkRoomName, string assetBundleName, AssetBundleLoader.LoadMode assetBundleLoadMode) {
            Debug.Log("EnterRoutine, NetworkRoom: " + networkRoomName + ", Room AssetBundle: " + assetBundleName);

            // A second call while loading returns at once, without leaving the current room.
            if (isLoading) {
                Debug.LogWarning("RoomController Enter called twice, isLoading already!");
                yield break;
            }

            // Disconnects and flushes the previous room's network objects before a new scene can
            // replace them.
            LeaveRoom();

            isLoading = true;
            OnStartLoading?.Invoke();


            // Loaded scenes may bring their own EventSystem. The current one is remembered so that
            // the others can be deactivated after connecting.
            EventSystem eventSystemToKeep = EventSystem.current;

            if (assetBundleLoadMode == AssetBundleLoader.LoadMode.BuiltIn) {
                yield return StartCoroutine(LoadLocalRoomRoutine(assetBundleName));
            } else {
                yield return StartCoroutine(LoadSceneFromAssetBundle(assetBundleName, assetBundleLoadMode));
            }

            // Waits one frame after the scene load so that the new objects have run their start-up
            // code before they are inspected.
            yield return null;

            // On failure the red message stays up for 3 s, and then the start room is loaded with
            // the stored target cleared, so the failing room is not retried on reload.
            if (loadingSuccessful == false) {
                ShowLoadMessage("<color=red>Loading room failed!</color>");

                yield return new WaitForSeconds(3f);
                ShowLoadMessage(null);
                isLoading = false;
                GotoStartroom(false);
                yield break;
            }

            InStartroom = false;

            BackupFloorPlane.SetActive(false);

            // Any root object of the active room scene with an active Camera beneath it is
            // destroyed whole, other children included.
            Scene scene = SceneManager.GetActiveScene();
            foreach (var rootGameObject in scene.GetRootGameObjects()) {
                Camera camera = rootGameObject.GetComponentInChildren<Camera>();
                if (camera != null) {
                    Debug.LogWarning("Found Camera on GameObject: " + rootGameObject.name + ", destroying it!");
                    Destroy(rootGameObject);
                }
            }

            // The spawn location is looked up by GameObject name. When it is null or no object has
            // that name, the player goes to the spawner's start position.
            if (RoomLoadingHelper.Instance.spawnLocation != null) {
                GameObject loc = GameObject.Find(RoomLoadingHelper.Instance.spawnLocation);
                if (loc != null) {
                    TeleportController.TeleportPlayerTo(loc.transform);
                } else {
                    playerSpawner.SetPlayerToStartPosition();
                }
            } else {
                playerSpawner.SetPlayerToStartPosition();
            }

            startMenu.CloseMainMenu();

            // Guests see the help every time. Logged-in users see it once per UUID, but only the
            // last UUID is remembered: if A sees it, then B logs in and sees it, A is shown it
            // again next time.
            if (LocalPlayer.IsGuest || !PlayerPrefs.GetString("NeetToShowHelpUI").Equals(LocalPlayer.LocalUserUuid)) {
                if(!LocalPlayer.IsGuest) {
                    PlayerPrefs.SetString("NeetToShowHelpUI", LocalPlayer.LocalUserUuid);
                }
                firstTimeUserHelpUI.Open();
            }

            if (desktopCanvas) {
                desktopCanvas.SetActive(false);
            }

            // Raised after the scene is set up but before any network connection is made.
            OnSceneLoaded?.Invoke();

            // Offline or single-user: voice is disabled and Fusion runs a local single-player
            // session so that network behaviours still work.
            if (SpacesConfig.OfflineMode || !isMultiUser) {
                Debug.Log(name + " Spaces SinlgeUser / Offline mode, NOT connecting to Network", this);
                FindAnyObjectByType<FusionVoiceClient>().enabled = false;

                // OFFLINE, LOCAL GAME
                FusionConnectionManager connectionManager = FindObjectOfType<FusionConnectionManager>();
                connectionManager.mode = GameMode.Single;
                connectionManager.Connect();

                var runner = FindObjectOfType<NetworkRunner>();

                // Waits until the runner is running or 30 s have passed, and carries on after the
                // limit whether or not the runner started.
                float startTime = Time.time;
                yield return new WaitUntil(() => runner.IsRunning || Time.time - startTime > 30f);

                Debug.Log("Fusion Connected in Single User Mode!");

                yield return null;

                // Register placedObjects into Fusion Runner
                if (assetBundleLoadMode != AssetBundleLoader.LoadMode.BuiltIn) {
                    Debug.Log("Registering NetworkObjects for dynamically loaded scene.");
                    // Objects in a scene loaded this way are handed to the runner explicitly.
                    // Built-in scenes skip this step.
                    var nos = FindNetworkObjects(SceneManager.GetActiveScene());
                    var networkSceneObjects = new Dictionary<Guid, NetworkObject>();
                    foreach (var no in nos) {
                        // Dictionary.Add throws when two objects share a NetworkGuid, and the
                        // exception ends this coroutine.
                        networkSceneObjects.Add(no.NetworkGuid, no);
                        Debug.Log("Add scene object " + no.name);
                    }

                    runner.RegisterSceneObjects(networkSceneObjects.Values);
                }

                // Only the EventSystem that was current before loading stays active. Duplicates
                // from the loaded scene are deactivated.
                foreach (EventSystem es in FindObjectsOfType<EventSystem>()) {
                    if (es != eventSystemToKeep) {
                        Debug.Log("Roomcontroller: disabling eventSystem", es);
                        es.gameObject.SetActive(false);
                    }
                }

                // In single-user mode this client always counts as the first user.
                OnNewRoomLoaded?.Invoke();
                OnRoomLoaded?.Invoke(networkRoomName + "-single");
                SpacesHelper.OnRoomFullyLoaded?.Invoke();

            } else {
                // MULTI USER
                yield return new WaitForSeconds(1f);

                // The 1 s wait before this line happens only in multi-user mode.
                Debug.Log("Fusion Connecting...");
                infoPopup.ShowText("Connecting...", 1f);
                FusionConnectionManager connectionManager = FindObjectOfType<FusionConnectionManager>();
                // With no override set, the room name is the one computed by EnterRoom, for
                // example "p-hall-7".
                connectionManager.roomName = (overrideNetworkRoomName != null && overrideNetworkRoomName.Length > 0) ? overrideNetworkRoomName : networkRoomName;
                connectionManager.Connect();

                var runner = FindObjectOfType<NetworkRunner>();

                float startTime = Time.time;
                // Waits up to 30 s for a server connection before treating the attempt as failed.
                yield return new WaitUntil(() => runner.IsConnectedToServer || Time.time - startTime > 30f);

                // After a timeout, the failure is shown for 10 s and the start room is loaded 3 s
                // later, with the stored target cleared.
                if (runner.IsConnectedToServer == false) {
                    Debug.LogWarning("Timeout while trying to connect.");
                    InfoPopup ip = FindObjectOfType<InfoPopup>();
                    if (ip != null) {
                        ip.ShowText("Connection failed!", 10);
                    }

                    yield return new WaitForSeconds(3);

                    GotoStartroom();
                    yield break;
                }

                Debug.Log("Fusion Connected! Room name: " + connectionManager.roomName);

                Debug.Log("We're player No.: " + runner.SessionInfo.PlayerCount);
                // The player count read right after connecting decides whether OnNewRoomLoaded is
                // raised below.
                isFirstUser = runner.SessionInfo.PlayerCount == 1;

                if (isFirstUser) {
                    Debug.Log("First user!");
                }

                // Register placedObjects into Fusion Runner
                if (assetBundleLoadMode != AssetBundleLoader.LoadMode.BuiltIn) {
                    Debug.Log("Registering NetworkObjects for dynamically loaded scene.");


                    var nos = FindNetworkObjects(SceneManager.GetActiveScene());
                    var networkSceneObjects = new Dictionary<Guid, NetworkObject>();
                    foreach (var no in nos) {
                        networkSceneObjects.Add(no.NetworkGuid, no);
                        Debug.Log("Add scene object " + no.name);
                    }

                    runner.RegisterSceneObjects(networkSceneObjects.Values);
                }

                // Waits a random 1 to 2 s, since Random.value lies in [0, 1]. This spreads out the
                // moment each joining client checks for an existing FusionSyncvarSyncer, so not
                // every client spawns one.
                yield return new WaitForSeconds(1f + UnityEngine.Random.value);

                if (FindObjectsOfType(typeof(FusionSyncvarSyncer)).Length == 0) {
                    runner.Spawn(SyncvarSyncerPrefab);
                }

                foreach (EventSystem es in FindObjectsOfType<EventSystem>()) {
                    if (es != eventSystemToKeep) {
                        Debug.Log("Roomcontroller: disabling eventSystem", es);
                        es.gameObject.SetActive(false);
                    }
                }

                // Only the client that opened the session announces a new room. Later joiners get
                // OnRoomLoaded only.
                if (isFirstUser) {
                    OnNewRoomLoaded?.Invoke();
                }

                OnRoomLoaded?.Invoke(networkRoomName);

                // Trigger OnRoomFullyLoaded to notify SDK that room is ready
                if (SpacesHelper.OnRoomFullyLoaded != null) {
                    SpacesHelper.OnRoomFullyLoaded.Invoke();
                }

                // Started only for shared sessions. The watchdog runs until the runner disconnects
                // or is destroyed.
                StartCoroutine(ConnectionWatchdog(runner));
            }

            // Reached on both the single-user and the successful multi-user path. The early
            // returns before it leave the flag unchanged.
            isLoading = false;
        }

        /// <summary>
        /// Collects scene-owned NetworkObjects from every root object, including inactive ones.
        /// Each object is kept if it is active in the hierarchy or flagged as activated by the
        /// user.
        /// </summary>
        public List<NetworkObject> FindNetworkObjects(Scene scene) {
            var result = new List<NetworkObject>();
            var rootGameObjects = scene.GetRootGameObjects();

            var list = new List<NetworkObject>();
            foreach (var go in rootGameObjects) {
                // The buffer is reused for each root object and cleared first, so each pass holds
                // only that root's objects.
                result.Clear();

                go.GetComponentsInChildren<NetworkObject>(true, result);
                foreach (var no in result) {
                    if (no.Flags.IsSceneObject()) {
                        if (no.gameObject.activeInHierarchy || no.Flags.IsActivatedByUser()) {
                            list.Add(no);
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Downloads a scene bundle, opens its first scene additively, merges a temporary empty
        /// scene into it, destroys the previous room, and swaps the stored bundle handles. Every
        /// early exit sets loadingSuccessful to false.
        /// </summary>
        IEnumerator LoadSceneFromAssetBundle (string assetBundleName, AssetBundleLoader.LoadMode assetBundleLoadMode) {
            // Load AssetBundle
            var loader = GetComponent<AssetBundleLoader>();

            ShowLoadMessage("Downloading...");
            AssetBundle newPrefabAssetBundle = null;

            ShowLoadMessage("Downloading...");
            // The loader reports progress through the callback, and each message replaces the
            // panel text.
            loader.LoadAssetBundle(assetBundleName, (msg) => { ShowLoadMessage(msg); }, assetBundleLoadMode);

            yield return new WaitUntil(() => loader.isDone);

            ShowLoadMessage("Preparing Scene...");
            AssetBundle newRoomAssetBundle = loader.loadedAssetBundle;
            if (newRoomAssetBundle == null) {
                Debug.LogError("AssetBundle (" + assetBundleName + ") loading for scene loading failed!");
                loadingSuccessful = false;
                yield break;
            }

            // Only bundles built from scenes can supply a scene to load here.
            if (!newRoomAssetBundle.isStreamedSceneAssetBundle) {
                Debug.LogError("AssetBundle is not a StreamedSceneAssetBundle!");
                loadingSuccessful = false;
                yield break;
            }

            string[] scenePaths = newRoomAssetBundle.GetAllScenePaths();

            // Only the first scene in the bundle is used, and it is loaded by file name. A path
            // ".../Harbor.unity" gives "Harbor".
            string newSceneName = Path.GetFileNameWithoutExtension(scenePaths[0]);

            Debug.Log("Loading additional scene: " + newSceneName);

            ///// NEW ADDITIVE SCENE LOADING + MERGING CODE


            var emptyScene = SceneManager.CreateScene("Empty Scene");
            // An empty scene is made active before loading. Objects created during the transition,
            // such as by OnRoomLeaving handlers, land in it and are merged into the new scene
            // below.
            SceneManager.SetActiveScene(emptyScene);

            ShowLoadMessage(null);

            OnRoomLeaving?.Invoke();

            // A fader, if present, fades out over 0.5 s before loading. Its duration is then set
            // to 1 s for the fade-in at the end.
            Pritatec.SYLERIX_ScreenFader fader = FindObjectOfType<SYLERIX_ScreenFader>();
            if (fader != null) {
                fader.fadeDuration = 0.5f;
                fader.FadeOut();

                yield return new WaitForSeconds(0.5f);
                yield return null;

                fader.fadeDuration = 1f;
            }

            // Important to actually load the scene, not only adding it to fetch it later.
            var asyncLoadScene = SceneManager.LoadSceneAsync(newSceneName, LoadSceneMode.Additive);

            // Polled each frame until the additive load is complete, because the scene can only be
            // looked up and activated after that.
            while (!asyncLoadScene.isDone) {
                yield return null;
            }

            var newScene = SceneManager.GetSceneByName(newSceneName);

            // This works but the original scene is marked invalid and Unity throws ignorable exceptions when player controller is destroyed. 
            SceneManager.SetActiveScene(newScene);
            // MergeScenes moves the empty scene's objects into the new scene and unloads the empty
            // scene.
            SceneManager.MergeScenes(emptyScene, newScene);

            // The previous room's root objects are destroyed by scene name, so they are looked up
            // in the scene named by currentRoomScene.
            if (currentRoomScene != null) {
                Debug.Log("Destroying all rootObjects in old scene.");
                foreach (GameObject go in SceneManager.GetSceneByName(currentRoomScene).GetRootGameObjects()) {
                    Destroy(go);
                }
            }

            // Unload AssetBundles
            UnloadAssetBundles();

            // Remember new handles
            prefabAssetBundle = newPrefabAssetBundle;
            // The handles are replaced only after UnloadAssetBundles has run, so the old bundles
            // are unloaded and the new one stays loaded.
            roomAssetBundle = newRoomAssetBundle;

            currentRoomScene = newSceneName;

            loadingSuccessful = true;

            yield return null;
            // Waits one frame, then rebuilds light probe data for the scenes that are now loaded.
            LightProbes.TetrahedralizeAsync();

            if (fader != null) {
                fader.FadeIn();
            }
        }

        /// <summary>
        /// Loads a scene that is built into the app. It reports failure only when LoadSceneAsync
        /// returns null, such as for a scene name that is not in the build.
        /// </summary>
        IEnumerator LoadLocalRoomRoutine (string sceneName) {
            // Reset first, so the early exit below leaves the flag false.
            loadingSuccessful = false;

            Debug.Log("Loading additional scene: " + sceneName);

            var asyncLoadScene = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Additive);
            if (asyncLoadScene == null) {
                yield break;
            }

            while (!asyncLoadScene.isDone) {
                yield return null;
            }

            // Unlike the bundle path, no empty scene or merge is used here, and there is no fade.
            SceneManager.SetActiveScene(SceneManager.GetSceneByName(sceneName));

            if (currentRoomScene != null) {
                Debug.Log("Destroying all rootObjects in old scene.");
                foreach (GameObject go in SceneManager.GetSceneByName(currentRoomScene).GetRootGameObjects()) {
                    Destroy(go);
                }
            }

            // A bundle-based room loaded earlier is unloaded together with its loaded objects once
            // the built-in scene has replaced it.
            if (roomAssetBundle != null) {
                roomAssetBundle.Unload(true);
            }

            yield return null;

            LightProbes.TetrahedralizeAsync();

            currentRoomScene = sceneName;

            loadingSuccessful = true;
        }

        /// <summary>
        /// Ends the current room. Online shared sessions are also disconnected and lose their
        /// workspace identifier. The network identity pools are flushed and OnRoomLeft is raised in
        /// every case.
        /// </summary>
        void LeaveRoom () {
            if (!SpacesConfig.OfflineMode && isMultiUser) {
                if (LocalPlayer.Instance.IsTalritroUser) {
                    TalritroTrackingProvider.SubmitLeaveRoom();
                }

                FusionConnectionManager connectionManager = FindObjectOfType<FusionConnectionManager>();
                if (connectionManager != null) {
                    connectionManager.Disconnect();
                }

                WorkspaceController.Instance.workspaceIdentifier = null;
            }

            // Both flushes run even in single-user mode, so a new room starts with empty identity
            // and pooled-component tables.
            SpacesNetworkIdentity.Flush();
            SpacesNetworkPooledComponent.Flush();

            OnRoomLeft?.Invoke();
        }

        /// <summary>
        /// Turns off the Canvas component, not the GameObject, for every enabled screen-space
        /// overlay canvas, including canvases on inactive objects.
        /// </summary>
        public void DisableOverlayCanvases () {
            var canvases = FindObjectsOfType<Canvas>(true);
            foreach (Canvas canvas in canvases) {
                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay && canvas.enabled == true) {
                    Debug.LogWarning("Disabling Overlay Canvas: " + canvas.gameObject.name, canvas);
                    canvas.enabled = false;
                }
            }
        }

        /// <summary>
        /// Because of the do-while, the first connection check comes only after a 3.14 s wait. The
        /// loop ends when the runner is destroyed or reports no server connection.
        /// </summary>
        public IEnumerator ConnectionWatchdog (NetworkRunner runner) {
            Debug.Log("ConnectionWatchdog: Wuff!");
            do {
                yield return new WaitForSeconds(3.14f);
            } while (runner != null && runner.IsConnectedToServer);

            Debug.LogWarning("ConnectionWatchdog: Connection lost!");
            InfoPopup ip = FindObjectOfType<InfoPopup>();
            if (ip != null) {
                ip.ShowText("Connection lost!", 10);
            }

            yield return new WaitForSeconds(3);
            // Calls GotoStartroom without arguments, which clears the stored target, so the lost
            // room is not re-entered automatically.
            GotoStartroom();
        }

        /// <summary>
        /// Returns whatever roomName the connection manager holds. EnterRoutine assigns it only on
        /// the multi-user path.
        /// </summary>
        public string GetFusionNetworkRoomName () {
            return FindObjectOfType<FusionConnectionManager>().roomName;
        }

        /// <summary>
        /// Unload(true) also destroys objects instantiated from these bundles. The fields keep
        /// their references afterwards.
        /// </summary>
        void UnloadAssetBundles () {
            if (roomAssetBundle != null) {
                roomAssetBundle.Unload(true);
            }
            if (prefabAssetBundle != null) {
                prefabAssetBundle.Unload(true);
            }
        }

        //// Startroom / New Leave Room

        public void GotoStartroom (bool keepTargetRoom = false) {
            // With keepTargetRoom false, the reloaded scene shows the start room. With true, its
            // Start enters the target stored in RoomLoadingHelper.
            Debug.Log("<color=purple>RoomController: Going to Startroom</color>");
            if (keepTargetRoom == false) {
                RoomLoadingHelper.Instance.loadRoomOnStartup = false;
            }

            // Only start if it isn't going already
            if (startRoomLoadRoutine == null) {
                // The routine reloads the whole main scene, so one running instance is enough for
                // any number of calls.
                startRoomLoadRoutine = StartCoroutine(GotoStartroomRoutine());
            }
        }

        IEnumerator GotoStartroomRoutine () {
            // The runner is looked up before the dirty check, since the save decision and the
            // later destruction both use it.
            NetworkRunner runner = FindObjectOfType<NetworkRunner>();

            // Check if workspace is dirty / save before leaving
            yield return WorkspaceController.Instance.DirtyCheckRoutine(false);

            bool waitForSaving = false;

            // A save is started only when connected and the workspace is dirty. An exception while
            // checking is logged and treated as "nothing to save", so leaving still goes ahead.
            try {
                if (runner != null &&
                    runner.IsConnectedToServer &&
                    WorkspaceController.Instance.WorkspaceIsDirty() == true) {

                    Debug.Log("Workspace is dirty, Save.");

                    WorkspaceController.Instance.Save();
                    waitForSaving = true;
                }
            } catch (Exception e) {
                Debug.LogException(e);
                waitForSaving = false;
            }

            // Hide on-screen help
            var onScreenHelp = FindObjectOfType<OnScreenHelp>();
            onScreenHelp?.HideHelp();

            // Listeners are told before the fade starts. The full fade duration passes before
            // leaving.
            OnRoomLeaving?.Invoke();

            SYLERIX_ScreenFader fader = FindObjectOfType<SYLERIX_ScreenFader>();
            if (fader != null) {
                fader.FadeOut();
                yield return new WaitForSeconds(fader.fadeDuration);
            }

            // Leaving waits for a started save to finish, so the workspace is not disconnected
            // partway through saving.
            if (waitForSaving) {
                yield return new WaitWhile(() => WorkspaceController.Instance.IsSaving);
            }

            Debug.Log("Leave Room");
            LeaveRoom();
            UnloadAssetBundles();

            // The runner's GameObject is destroyed explicitly before the scene reload, in case it
            // lives outside the scene being replaced.
            if (runner != null) {
                Destroy(runner.gameObject);
            }

            Debug.Log("Load Scene: Main_XR_Fusion");

            // Loading in single mode replaces all loaded scenes, including additive room scenes. A
            // fresh RoomController then starts and reads RoomLoadingHelper.
            SceneManager.LoadScene("Main_XR_Fusion");

            // LoadScene completes on a later frame, so this reset runs before the scene is
            // replaced.
            startRoomLoadRoutine = null;
        }

        /// <summary>
        /// Triggered through SpacesHelper.OnReloadRoomCallback while this component is enabled.
        /// </summary>
        public void ReloadRoom () {
            StartCoroutine(ReloadRoomRoutine());
        }

        /// <summary>
        /// Re-enters the current room in place, without reloading the main scene. A set workspace
        /// identifier means workspace; otherwise the stored network room, bundle name and mode are
        /// used. EnterRoutine ignores the request while a load is running.
        /// </summary>
        public IEnumerator ReloadRoomRoutine () {
            if (!string.IsNullOrEmpty(WorkspaceController.Instance.workspaceIdentifier)) {
                Debug.Log("Reload Workspace!");
                yield return EnterWorkspaceRoutine(WorkspaceController.Instance.workspaceIdentifier, RoomLoadingHelper.Instance.asset_bundle_identifier);
            } else {
                Debug.Log("Reload Room?!");
                yield return EnterRoutine(
                    RoomLoadingHelper.Instance.networkRoomName,
                    RoomLoadingHelper.Instance.assetBundleName,
                    RoomLoadingHelper.Instance.assetBundleLoadMode);
            }
        }

        // Campus Loading

        public void EnterCampus (string spawnLocation = null) {
            // The campus is chosen after refreshing the user from the backend, and entering it
            // stores the target and reloads the main scene.
            StartCoroutine(EnterCampusRoutine(spawnLocation));
        }

        IEnumerator EnterCampusRoutine (string spawnLocation = null) {
            // Guests skip the refresh. Other users wait at most 10 s and continue even if the
            // request has not finished.
            if (!LocalPlayer.IsGuest) {
                var req = LocalPlayer.Instance.FetchAppUpserFromBackend();
                // Timeout of 10 s in case of bad internet connection
                float timer = Time.time;
                yield return new WaitUntil(() => req.isDone || (Time.time - timer) > 10.0f);
            }

            // Campus order: an event campus workspace for event users, then the organization's
            // campus when useOrgCampus is set and an identifier exists, then the customization's
            // campus asset bundle.
            if (LocalPlayer.IsEventUser &&
                LocalPlayer.Instance.LocalAppUser.event_user.event_campus_workspace_identifier != null &&
                LocalPlayer.Instance.LocalAppUser.event_user.event_campus_workspace_identifier != "") {

                Debug.Log("Load Event Campus as Workspace");
                EnterWorkspace(
                    LocalPlayer.Instance.LocalAppUser.event_user.event_campus_workspace_identifier,
                    LocalPlayer.Instance.LocalAppUser.event_user.event_campus_asset_bundle_identifier, true);
            } else if (CustomizationLoader.Instance.customizationSetting.useOrgCampus &&
                LocalPlayer.GetCampusIdentifier() != null &&
                LocalPlayer.GetCampusIdentifier() != "") {

                Debug.Log("Load Organization Campus defined in Backend.");
                string campusRoomName = LocalPlayer.GetCampusIdentifier();
                string orgId = LocalPlayer.GetOrgIdentifier();
                // The organization identifier separates sessions: campus "hall" in org "42" gives
                // network room "hall-42" before EnterRoom adds its prefix.
                EnterRoom(campusRoomName + "-" + orgId, campusRoomName, AssetBundleLoader.LoadMode.OnlinePlatform, true, spawnLocation);
            } else {
                Debug.Log("Load Campus defined in Customization Settings.");
                string campusRoomName = CustomizationLoader.Instance.customizationSetting.campusAssetBundleIdentifier;
                // Users without an organization campus all share the "-default" session of the
                // customization campus.
                EnterRoom(campusRoomName + "-default", campusRoomName, AssetBundleLoader.LoadMode.OnlinePlatform, true, spawnLocation);
            }
        }

        //////////////////

        public void OnDestroy () {
            // Only the room bundle is unloaded here, and Unload(true) destroys objects loaded from
            // it.
            if (roomAssetBundle != null) {
                roomAssetBundle.Unload(true);
            }
        }

        /// <summary>
        /// Describes where the player is, for building an invite. It returns null in the start room
        /// and when neither a workspace identifier nor a bundle identifier is set.
        /// </summary>
        public RoomInviteInfo GetCurrentRoomInfo () {
            if (InStartroom) {
                Debug.Log("RoomController: In startroom, no room info to share");
                return null;
            }

            var roomLoadingHelper = RoomLoadingHelper.Instance;
            var workspaceController = WorkspaceController.Instance;

            // Check if in a workspace
            if (!string.IsNullOrEmpty(workspaceController?.workspaceIdentifier)) {
                // A workspace identifier takes precedence. Workspace invites carry no session
                // suffix.
                return new RoomInviteInfo {
                    roomType = RoomType.Workspace,
                    identifier = workspaceController.workspaceIdentifier,
                    assetBundleIdentifier = roomLoadingHelper.asset_bundle_identifier,
                    isMultiUser = roomLoadingHelper.isMultiUser
                };
            }

            // Check if in content/room
            if (!string.IsNullOrEmpty(roomLoadingHelper.asset_bundle_identifier)) {
                // The identifier comes from assetBundleName, which EnterRoom and EnterLocation set
                // to the same value as asset_bundle_identifier.
                return new RoomInviteInfo {
                    roomType = RoomType.Content,
                    identifier = roomLoadingHelper.assetBundleName,
                    assetBundleIdentifier = roomLoadingHelper.asset_bundle_identifier,
                    isMultiUser = roomLoadingHelper.isMultiUser,
                    sessionSuffix = roomLoadingHelper.sessionSuffix
                };
            }

            Debug.LogWarning("RoomController: Could not determine current room type");
            return null;
        }

        /// <summary>
        /// Check if currently in the same room as the invitation
        /// </summary>
        public bool IsInRoom (RoomInviteInfo inviteInfo) {
            // Nobody counts as in a room while in the start room, or for a null invite.
            if (inviteInfo == null || InStartroom) {
                return false;
            }

            var roomLoadingHelper = RoomLoadingHelper.Instance;

            switch (inviteInfo.roomType) {
                case RoomType.Content:
                    // Not in a workspace
                    if (WorkspaceController.Instance != null && !string.IsNullOrEmpty(WorkspaceController.Instance.workspaceIdentifier)) {
                        return false;
                    }

                    // Check if asset bundle identifier and session suffix match
                    bool assetMatches = roomLoadingHelper.asset_bundle_identifier == inviteInfo.identifier;
                    // Suffixes match when they are equal, or when both are null or empty. A stored
                    // null and an invite with "" therefore count as the same session.
                    bool sessionMatches = roomLoadingHelper.sessionSuffix == inviteInfo.sessionSuffix ||
                                         (string.IsNullOrEmpty(roomLoadingHelper.sessionSuffix) && string.IsNullOrEmpty(inviteInfo.sessionSuffix));

                    return assetMatches && sessionMatches;

                case RoomType.Workspace:
                    // Check if in workspace
                    if (WorkspaceController.Instance == null || string.IsNullOrEmpty(WorkspaceController.Instance.workspaceIdentifier)) {
                        return false;
                    }
                    // Workspaces are matched by identifier only. Multi-user flags and bundle
                    // identifiers are not compared.
                    return WorkspaceController.Instance.workspaceIdentifier == inviteInfo.identifier;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Turns an invite into a normal entry call, so joining also stores the target and reloads
        /// the main scene.
        /// </summary>
        public void JoinRoom (RoomInviteInfo inviteInfo) {
            if (inviteInfo == null) {
                Debug.LogError("Cannot join room: inviteInfo is null");
                return;
            }

            Debug.Log($"Joining room via invitation: {inviteInfo.roomType}: {inviteInfo.identifier}");

            switch (inviteInfo.roomType) {
                case RoomType.Content:
                    // Event grouping stays off here, so the invite's own session suffix decides
                    // the session rather than an event room token.
                    EnterLocation(inviteInfo.identifier, inviteInfo.isMultiUser, inviteInfo.sessionSuffix);
                    break;

                case RoomType.Workspace:
                    // The invite's bundle identifier is passed along, so EnterWorkspaceRoutine
                    // fetches it from the platform only when the invite has none.
                    EnterWorkspace(inviteInfo.identifier, inviteInfo.assetBundleIdentifier, inviteInfo.isMultiUser);
                    break;

                default:
                    Debug.LogError($"Unknown room type: {inviteInfo.roomType}");
                    break;
            }
        }
    }
}
