using Melritec.Spaces;
using Melritec.Spaces.Platform;
using Spaces.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static Melritec.Spaces.Platform.SpacesPlatformClient;

// This script provides methods to fetch the list of content at the current location.
// It offers a way to hardcode the list of contents as a backup.

namespace Spaces
{
    /// <summary>
    /// Singleton holding the current content list, taken from the platform, the cached copy in
    /// PlayerPrefs, or the built-in room entries, in that order of preference.
    /// </summary>
    public class ContentListManager : MonoBehaviour
    {
        private bool isInitialized = false;
        public static ContentListManager instance;

        public event Action OnContentListUpdate;

        private ContentListContainer contentListContainer;

        public void Awake()
        {
            // A second instance destroys its own GameObject so that only the first instance stays
            // registered.
            if (instance != null)
            {
                Destroy(gameObject);
            }
            else
            {
                instance = this;
            }
        }

        IEnumerator Start()
        {
            // not Initialized - a bit delayed to allow customizations loading first
            yield return new WaitForSeconds(0.5f);
            // Skipped if UpdateContentList was already called explicitly within the delay.
            if (!isInitialized)
                UpdateContentList();
        }

        /**
         * Updates the Roomlist with the live-data from the platform
         */
        public void UpdateContentList()
        {
            if (Singleton<CustomizationLoader>.Instance.customizationSetting.useSpacesPlatform == true)
            {
                SpacesPlatformClient.instance.GetContent(UpdateContentListCallback, CallbackOnFail);
            }
            else
            {
                LoadDefaultList();
            }
            // Set right after the request is sent, not when its answer arrives.
            isInitialized = true;
        }

        #region ContentListGetter

        /**
         * Used to get the current list of Rooms
         * @return An array of Content entries on the current location
         */
        public Melritec.Spaces.Platform.SpacesPlatformClient.Content[] GetContentList()
        {
            // Falls back to the cached or built-in list on first access, so callers get data
            // before any platform answer.
            if (contentListContainer == null)
            {
                LoadDefaultList();
            }

            if (contentListContainer != null)
            {
                return contentListContainer.contentList;
            }
            else
            {
                return null;
            }
        }

        /**
         * Does set the contentListContainer to the cached or the default list
         */

        public void LoadDefaultList()
        {
            // The cached list is used only in platform mode; in all other cases the built-in rooms
            // are used.
            bool loaded = false;
            // load from playerpref - in preview this is already set from the config - but in live it might have been set during a past plaform request
            if (Singleton<CustomizationLoader>.Instance != null && Singleton<CustomizationLoader>.Instance.customizationSetting.useSpacesPlatform && PlayerPrefs.HasKey("Spaces.ContentList"))
            {
                try
                {
                    Debug.Log("Loading cached roomlist from PlayerPrefs");
                    contentListContainer = JsonUtility.FromJson<ContentListContainer>(PlayerPrefs.GetString("Spaces.ContentList"));
                    Debug.Log("ContentList in PlayerPrefs: " + PlayerPrefs.GetString("Spaces.ContentList"));
                    loaded = true;
                    // Listeners are notified only after a successful parse; a parse exception
                    // falls through to the built-in list.
                    OnContentListUpdate?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            // Load from BuildSetting (Unity-Inspector)
            if (!loaded)
            {
                Debug.Log("Loading builtin Default Roomlist");
                List<Melritec.Spaces.Platform.SpacesPlatformClient.Content> tempListRes = new List<Melritec.Spaces.Platform.SpacesPlatformClient.Content>();

                foreach (CustomizationSetting.RoomEntry roomEntry in Singleton<CustomizationLoader>.Instance.customizationSetting.rooms)
                {
                    Melritec.Spaces.Platform.SpacesPlatformClient.Content content = new Melritec.Spaces.Platform.SpacesPlatformClient.Content();
                    content.locationName = roomEntry.label;
                    content.assetBundleName = roomEntry.roomName;
                    // The enum is stored as its integer value, the same form the platform sends
                    // for loadMode.
                    content.loadMode = (int)roomEntry.assetBundleLoadMode;

                    tempListRes.Add(content);
                }

                contentListContainer = new ContentListContainer();
                contentListContainer.contentList = tempListRes.ToArray();
                // Built-in lists have no spaces or workspaces, so empty arrays are set instead of
                // null.
                contentListContainer.spaces = new Melritec.Spaces.Platform.SpacesPlatformClient.Space[0];
                contentListContainer.workspaces = new Melritec.Spaces.Platform.SpacesPlatformClient.Workspace[0];

                OnContentListUpdate?.Invoke();
            }
        }


        #endregion ContentListGetter

        #region PlatformCallbacks

        public void CallbackOnFail(string msg)
        {
            Debug.LogError("Fail: " + msg);
        }

        /// <summary>
        /// Stores the start room and org name, reloads the start room if it changed while in use,
        /// then replaces the content list.
        /// </summary>
        public void UpdateContentListCallback(ApiMessage msg)
        {
            // Store Startroom Data

            bool startroomAssetBundleNameChanged = false;
            if (msg.startRoomAssetBundleName != null && msg.startRoomAssetBundleName.Length > 0)
            {
                // storing it in PlayerPrefs for the next time we start the app
                string previousStartRoomAssetBundleName = RoomController.instance.GetStartroomAssetBundleName();
                AssetBundleLoader.LoadMode previousStartRoomAssetBundleLoadMode = RoomController.instance.GetStartroomAssetBundleLoadMode();
                PlayerPrefs.SetString("Spaces.StartRoomAssetBundleName", msg.startRoomAssetBundleName);
                PlayerPrefs.SetInt("Spaces.StartRoomLoadMode", msg.startRoomLoadMode);

                // if current startRoom is changed we need to reload the current room
                if (RoomController.InStartroom && 
                    (previousStartRoomAssetBundleName != msg.startRoomAssetBundleName || (int)previousStartRoomAssetBundleLoadMode != msg.startRoomLoadMode))
                {
                    // The reload only matters when the player is currently in the start room;
                    // elsewhere the new value takes effect on the next visit.
                    startroomAssetBundleNameChanged = true;
                }
            }
            else
            {
                // no StartRoomAssetBundle assigned in Platform, so lets remove it from PlayerPrefs
                PlayerPrefs.DeleteKey("Spaces.StartRoomAssetBundleName");
            }

            // Update OrgName
            if (msg.org_name != null && msg.org_name != "" && SpacesPlatformClient.instance.GetOrgName() != msg.org_name)
            {
                Debug.Log("Updating OrgName (old Name: " + SpacesPlatformClient.instance.GetOrgName() + ", new Name: " + msg.org_name + ")");
                SpacesPlatformClient.instance.SetOrgName(msg.org_name);
            }

            // Written to disk before a possible room change, so the new start room survives a
            // restart.
            PlayerPrefs.Save();

            // Only goto Startroom, if we already are in Startroom
            if (startroomAssetBundleNameChanged)
            RoomController.instance.GotoStartroom();

            // Update Roomlist
            if (msg.content != null && msg.content.Length > 0)
            {
                Debug.Log("Got Content List:");
                foreach (SpacesPlatformClient.Content content in msg.content)
                {
                    Debug.Log("  LocationName: " + content.locationName + ", assetBundleName: " + content.assetBundleName + ", assetBundleLoadMode: " + content.loadMode);
                }

                contentListContainer = new ContentListContainer();
                contentListContainer.contentList = msg.content;
                contentListContainer.spaces = msg.spaces;
                contentListContainer.workspaces = msg.workspaces;

                OnContentListUpdate?.Invoke();
            }
            else
            {
                Debug.Log("Got empty Content List, loading default list");
                // An empty or missing content array from the platform falls back to the cache or
                // built-in list rather than clearing the list.
                LoadDefaultList();
            }
        }

        #endregion PlatformCallbacks

        #region ContentClasses

        [Serializable]
        private class ContentListContainer
        {
            public SpacesPlatformClient.Content[] contentList;
            public SpacesPlatformClient.Space[] spaces;
            public SpacesPlatformClient.Workspace[] workspaces;
        }

        #endregion ContentClasses
    }
}
