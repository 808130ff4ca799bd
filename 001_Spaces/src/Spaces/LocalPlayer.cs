/*
 * Keeps the local user's account record on a shared singleton, restoring it from JSON in
 * PlayerPrefs on Awake and saving it again on every SetLocalAppUser. A user counts as a guest when
 * no email is stored in PlayerPrefs. Guest name and avatar changes are applied to the local record
 * directly. Signed-in users send the change to the platform, and the callback refetches the user,
 * whose response flows back through SetLocalAppUser. SetLocalAppUser compares the old and new
 * records and raises specific change events before a general update event. The static accessors
 * read through Instance, so the singleton must exist before they are used.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Melritec.Spaces;
using Melritec.Spaces.Platform;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR;

namespace Spaces
{
    public class LocalPlayer : Singleton<LocalPlayer>
    {
        /// <summary>
        /// Only the talritro_jwt setter writes this, and it is kept in memory only.
        /// </summary>
        private string _talritro_jwt;
        //Player Preferences constants, e.g. playerprefs for email and body height
        public const string PPREF_USER_EMAIL = "Spaces.User.Email";
        public const string PPREF_USER_BODY_HEIGHT = "Spaces.User.BodyHeight";
        public const string PPREF_CAMPUS_ASSETBUNDLEIDENTIFIER = "Spaces.CampusAssetBundleIdentifier";
        public const string APP_USER_JSON = "Spaces.AppUserJson";
        
        /// <summary>
        /// Changed only through HasLoggedIn, whose setter decides when the access cache refreshes.
        /// </summary>
        private static bool hasLoggedIn = false;
        public static bool HasFollowedURLParameters = false;

        /// <summary>
        /// Invoked by SetLocalAppUser only when the matching field differs between the old and new
        /// records.
        /// </summary>
        public static System.Action<string> OnLocalDisplayNameChanged;
        public static System.Action<string> OnLocalUniqueNameChanged;
        public static System.Action<string> OnLocalAvatarIDChanged;

        /// <summary>
        /// Starts as an empty record, so static accessors that dereference localAppUser without a
        /// null check read empty fields until Awake restores a saved user or a fetch replaces it.
        /// </summary>
        private SpacesPlatformClient.AppUser localAppUser = new SpacesPlatformClient.AppUser();
        public SpacesPlatformClient.AppUser LocalAppUser => localAppUser;

        //Facilitated functions: Returns userName, uniqueUserName and AvatarID
        public string LocalUserName => LocalAppUser?.username;
        public string LocalUniqueUserName => LocalAppUser?.unique_username;
        public string LocalAvatarIdentifier => LocalAppUser?.rpm_avatar_id;

        public static event System.Action<string> OnEventRoleChanged;
        public static event System.Action OnCampusChanged;
        public static event System.Action OnAppUserUpated;
        
        /// <summary>
        /// The in-memory token wins unless it is null or empty. Otherwise the stored PlayerPrefs
        /// token is returned, and PlayerPrefs gives an empty string when that key is absent.
        /// </summary>
        public string talritro_jwt
        {
            get
            {
                if (_talritro_jwt != null && _talritro_jwt != "")
                {
                    return _talritro_jwt;
                }
                return PlayerPrefs.GetString("Spaces.User.Talritro.JWT");
            }
            set
            {
                _talritro_jwt = value;
            }
        }
        /// <summary>
        /// True when either the in-memory token or the stored token is non-empty.
        /// </summary>
        public bool IsTalritroUser => talritro_jwt != null && talritro_jwt != "";

        //gets email from LocalAppUser, falling back to the email stored in playerprefs
        public static string LocalUserEmail
        {
            get
            {
                // An empty email on the record counts as missing, so the stored email is used. If
                // neither exists, the result is an empty string.
                if (Instance.localAppUser != null && !string.IsNullOrEmpty(Instance.localAppUser.email))
                    return Instance.localAppUser.email;

                return PlayerPrefs.GetString(PPREF_USER_EMAIL);
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // JsonUtility fills only the fields of AppUser that Unity can serialize. Anything else
            // keeps its default after the restore.
            if (PlayerPrefs.HasKey(APP_USER_JSON))
            {
                string appUserJson = PlayerPrefs.GetString(APP_USER_JSON);
                Debug.Log("Restoring AppUser info from: " + appUserJson);
                localAppUser = JsonUtility.FromJson<SpacesPlatformClient.AppUser>(appUserJson);
            }
        }

        public void Save()
        {
            // The whole record is serialized, and PlayerPrefs.Save writes it to storage at once
            // instead of waiting for the application to quit.
            string appUserJson = JsonUtility.ToJson(localAppUser);
            Debug.Log("Saving AppUser info to: " + appUserJson);
            PlayerPrefs.SetString(APP_USER_JSON, appUserJson);
            PlayerPrefs.Save();
        }

        //Gets LocalAppUser UUID, gets and sets body height
        public static string LocalUserUuid => Instance.LocalAppUser?.uuid;

        public static float LocalUserBodyHeight
        {
            // Returns 1.7 when no height has been stored.
            get => PlayerPrefs.GetFloat(PPREF_USER_BODY_HEIGHT, 1.7f);
            set
            {
                PlayerPrefs.SetFloat(PPREF_USER_BODY_HEIGHT, value);
                PlayerPrefs.Save();
            }
        }
        /// <summary>
        /// Depends only on the stored email key, not on localAppUser. A record loaded from the
        /// backend still counts as a guest while that key is absent.
        /// </summary>
        public static bool IsGuest => !PlayerPrefs.HasKey(PPREF_USER_EMAIL);

        //gets event user, participant, moderator, host and eventRole. Returns bool on LocalAppUser if an eventuser and role (if found)
        public static bool IsEventUser =>
            Instance.localAppUser.event_user != null && Instance.localAppUser.event_user.event_role != null &&
            Instance.localAppUser.event_user.event_role != "";
        /// <summary>
        /// These flags come from event_user's own properties and are false whenever event_user is
        /// null.
        /// </summary>
        public static bool IsEventParticipant =>
            Instance.localAppUser.event_user != null && Instance.localAppUser.event_user.IsParticipant;
        public static bool IsEventModerator =>
            Instance.localAppUser.event_user != null && Instance.localAppUser.event_user.IsModerator;
        public static bool IsEventHost =>
            Instance.localAppUser.event_user != null && Instance.localAppUser.event_user.IsHost;

        public static string EventRole
        {
            get
            {
                // Without event_user there is no role, so null is returned rather than an empty
                // string.
                if (Instance.localAppUser.event_user == null) return null;
                return Instance.localAppUser.event_user.event_role;
            }
        }

        public static bool HasLoggedIn
        {
            get { return hasLoggedIn; }

            set
            {
                // Assigning the current value does nothing. So RefreshCache runs only on a change
                // from false to true, and only if a UserAccessCache instance exists.
                if (hasLoggedIn == value) return;

                hasLoggedIn = value;

                if (hasLoggedIn && UserAccessCache.Instance != null)
                {
                    UserAccessCache.Instance.RefreshCache();
                }
            }
        }

        /// <summary>
        /// Read fresh on each access, so it follows an XR device becoming active or inactive at
        /// runtime.
        /// </summary>
        public static bool IsVRUSer => XRSettings.isDeviceActive;

        private void Start()
        {
            // Keeps the object across scene loads, so the restored record outlives the scene it
            // started in.
            DontDestroyOnLoad(gameObject);
        }

        //Returns the player name, with " (Gast)" appended for guests if requested
        public static string GetLocalPlayerName(bool withGuestSuffix = false)
        {
            // For a guest with the suffix requested, "Player" becomes "Player (Gast)". A null name
            // gives just " (Gast)".
            return Instance.LocalUserName + (withGuestSuffix && IsGuest ? " (Gast)" : "");
        }

        //Handling of uniqueusername including guests
        public static string GetLocalUniqueUserName(bool withGuestSuffix = false)
        {
            // A guest with no unique name gets one the first time it is asked for, and later calls
            // reuse it. It is stored on the record in memory only and is saved the next time Save
            // runs.
            if (IsGuest && string.IsNullOrEmpty(Instance.LocalUniqueUserName))
            {
                Instance.localAppUser.unique_username = CreateUniqueGuestUsername();
            }
            
            return Instance.LocalUniqueUserName;
        }

        private static string CreateUniqueGuestUsername()
        {
            Debug.Log("Creating new uniqueUsername for Guest user");
            // Unity's integer Range excludes its maximum, so the number always has eight digits,
            // between 10000000 and 99999998, for example "guest#48213077".
            return "guest#" + UnityEngine.Random.Range(10000000, 99999999);
        }

        public void SetLocalPlayerName(string playerName)
        {
            if (IsGuest)
            {
                // Only the username and avatar id are copied into the new guest record, so its
                // other fields stay at their defaults. Each rename also issues a fresh unique
                // name, which raises OnLocalUniqueNameChanged.
                SpacesPlatformClient.AppUser newAppUser = new SpacesPlatformClient.AppUser()
                {
                    username = LocalAppUser.username,
                    rpm_avatar_id = LocalAppUser.rpm_avatar_id
                };
                newAppUser.username = playerName;
                newAppUser.unique_username = CreateUniqueGuestUsername();
                
                SetLocalAppUser(newAppUser);
            }
            else
            {
                // The local record is not touched here. The new name appears only after the
                // refetch started in the callback arrives and passes through SetLocalAppUser.
                SpacesPlatformClient.instance.UpdateAppUser((SpacesPlatformClient.ApiMessage msg) =>
                {
                    FetchAppUpserFromBackend();
                }, nickName:playerName);
            }
        }

        public async UniTask SetLocalAvatarIdentifier(string avatarID)
        {
            ServerCommunicationCore.PlatformRequest request = null;
            // Asking for the avatar already set returns at once, without a request or any events.
            if (localAppUser != null && localAppUser.rpm_avatar_id == avatarID)
            {
                return;
            }
            if (IsGuest)
            {
                // Unlike a guest rename, this copy keeps the existing unique name, so only the
                // avatar event fires.
                SpacesPlatformClient.AppUser newAppUser = new SpacesPlatformClient.AppUser()
                {
                    username = LocalAppUser.username,
                    rpm_avatar_id = avatarID,
                    unique_username = LocalAppUser.unique_username
                };
                SetLocalAppUser(newAppUser);
            }
            else
            {
                request = SpacesPlatformClient.instance.UpdateAppUser((SpacesPlatformClient.ApiMessage msg) =>
                {
                    FetchAppUpserFromBackend();
                }, rpmAvatarId: avatarID);
                
                // Polls once per Update frame until the update request is done. The refetch
                // started from its callback can still be pending when this returns.
                await UniTask.WaitUntil(() => request.isDone, PlayerLoopTiming.Update);
            }
        }

        //Requests the LocalAppUser from the backend and applies it when it arrives
        public ServerCommunicationCore.PlatformRequest FetchAppUpserFromBackend()
        {
            Debug.Log("FetchAppUpserFromBackend");
            // The request is returned so callers can wait on it. If the response carries a null
            // app_user, the record becomes null and SetLocalAppUser raises no events.
            var getUserInfoRequest = SpacesPlatformClient.instance.GetUserInfo((SpacesPlatformClient.ApiMessage msg) =>
            {
                SetLocalAppUser(msg.app_user);
            });
            return getUserInfoRequest;
        }

        //Sets the LocalAppUser and saves
        public void SetLocalAppUser(SpacesPlatformClient.AppUser newAppUser)
        {
            SpacesPlatformClient.AppUser previousAppUser = LocalAppUser;            
            localAppUser = newAppUser;
            // The new record is saved before any comparison, even when it is null.
            Save();

            // If either record is null, every change event and OnAppUserUpated are skipped.
            if (previousAppUser == null || newAppUser == null)
                return;
            
            if (previousAppUser.username != newAppUser.username)
            {
                Debug.Log("Displayname changed!");
                OnLocalDisplayNameChanged?.Invoke(newAppUser.username);
            }

            if (previousAppUser.unique_username != newAppUser.unique_username)
            {
                Debug.Log("Unique username changed!");
                OnLocalUniqueNameChanged?.Invoke(newAppUser.unique_username);
            }

            // Fires when event_user appears or its role differs. Losing event_user, with the new
            // record's event_user null, raises no role event.
            if ((previousAppUser.event_user == null && newAppUser.event_user != null) ||
                (previousAppUser.event_user != null && newAppUser.event_user != null &&
                 previousAppUser.event_user.event_role != newAppUser.event_user.event_role))
            {
                Debug.Log("EventRole changed! New Role: " + newAppUser.event_user.event_role);
                OnEventRoleChanged?.Invoke(newAppUser.event_user.event_role);
            }
            
            // Clearing the avatar to null or empty raises no avatar event.
            if(previousAppUser.rpm_avatar_id != newAppUser.rpm_avatar_id && newAppUser.rpm_avatar_id != null && newAppUser.rpm_avatar_id != "")
            {
                Debug.Log("Avatar ID changed! New ID: "+ newAppUser.rpm_avatar_id);
                OnLocalAvatarIDChanged?.Invoke(newAppUser.rpm_avatar_id);
            }

            if (previousAppUser.campus_identifier != newAppUser.campus_identifier)
            {
                Debug.Log("Campus Identifer changed! New identifier: " + newAppUser.campus_identifier);
                OnCampusChanged?.Invoke();
            }
            
            // This can fire OnCampusChanged a second time in the same call. It also fires when
            // event_user first appears, even if its bundle identifier is null.
            if ((previousAppUser.event_user == null && newAppUser.event_user != null) ||
                (previousAppUser.event_user != null && newAppUser.event_user != null &&
                 previousAppUser.event_user.event_campus_asset_bundle_identifier !=
                 newAppUser.event_user.event_campus_asset_bundle_identifier))
            {
                Debug.Log("Event Campus Identifer changed! New identifier: " +
                          newAppUser.event_user.event_campus_asset_bundle_identifier);
                OnCampusChanged?.Invoke();
            }

            // Raised last, after the specific change events, whenever both records are non-null.
            OnAppUserUpated?.Invoke();
        }

        //Retrieve organisation name / identifier, campus identifier.
        public static string GetOrgName()
        {
            // Guests take the organisation name from the platform client instead of the local
            // record.
            if (IsGuest)
            {
                return SpacesPlatformClient.instance.GetOrgName();
            }
            return Instance.LocalAppUser?.org_name;
        }

        public static string GetOrgIdentifier()
        {
            if (IsGuest)
            {
                return "default";
            }
            return Instance.LocalAppUser?.org_identifier;
        }

        public static string GetCampusIdentifier()
        {
            // An event user with a non-empty event campus bundle identifier gets that identifier.
            // Everyone else gets the account's campus_identifier, which may be null.
            if (IsEventUser && Instance.LocalAppUser.event_user.event_campus_asset_bundle_identifier != null && Instance.LocalAppUser.event_user.event_campus_asset_bundle_identifier != "")
            {
                return Instance.LocalAppUser.event_user.event_campus_asset_bundle_identifier;
            }

            return Instance.localAppUser.campus_identifier;
        }

        //Resets the local app user and the campus preference, invokes onCampusChanged and onAppUserUpdated, invalidates the user access cache and logs out at the platform
        public static void Logout(bool allDevices = false)
        {
            // The stored user is dropped too, so the next launch does not restore it.
            Instance.localAppUser = new SpacesPlatformClient.AppUser();
            PlayerPrefs.DeleteKey(PPREF_CAMPUS_ASSETBUNDLEIDENTIFIER);
            PlayerPrefs.DeleteKey(APP_USER_JSON);
            // Listeners run after the record and stored keys are cleared, but before the platform
            // logout and while HasLoggedIn is still true.
            OnCampusChanged?.Invoke();
            OnAppUserUpated?.Invoke();
            if (UserAccessCache.Instance != null)
            {
                UserAccessCache.Instance.InvalidateCache();
            }

            // The key deletions are written out before the platform logout request is sent.
            PlayerPrefs.Save();
            
            SpacesPlatformClient.instance.Logout(allDevices);
            ContentListManager.instance.UpdateContentList();
            // Setting HasLoggedIn to false does not refresh the access cache; it was already
            // invalidated above.
            HasLoggedIn = false;
        }
    }
}
