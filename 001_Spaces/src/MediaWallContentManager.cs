/*
 * Keeps a media wall's list of image IDs, optional link URLs and activation radius in step with
 * the WorkspaceObject on the same GameObject, and turns the image IDs into loaded wall content.
 * Start reads the stored arrays into mediaItems. Editor edits to URLs or radius go through a
 * one-second debounce that rewrites the arrays and asks the MediaWallController to refresh. Adding
 * or clearing media rewrites the arrays without that delay and reloads through the
 * UpdateContentLocal coroutine, which fetches each image's file URL one at a time. The
 * isChangingContent flag decides whether UpdateContentLocal first rebuilds mediaItems from the
 * WorkspaceObject arrays.
 */
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using Battlehub.Utils;
using Battlehub.UIControls.DockPanels;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using Melritec.Spaces.Platform;
using Spaces.MediaWall;
using static Melritec.Spaces.MediaWall;
using UnityEngine;
using Melritec.Spaces;
using TMPro;

[DisallowMultipleComponent]
[RequireComponent(typeof(WorkspaceObject))]
public class MediaWallContentManager : MonoBehaviour
{
    /// <summary>
    /// Index i here matches entry i of both WorkspaceObject arrays and the "Image i+1" row of the
    /// display list.
    /// </summary>
    private List<MediaItem> mediaItems = new List<MediaItem>();
    /// <summary>
    /// Holds 20 only until Start copies the stored radius from the WorkspaceObject.
    /// </summary>
    private float activationRadius = 20f;
    /// <summary>
    /// The cached list is rebuilt only when it is null or its count differs, so URL changes that
    /// keep the count the same appear only where other methods set the cache to null. For example,
    /// three items give "Image 1", "Image 2" and "Image 3", each carrying that item's URL.
    /// </summary>
    public List<MediaItemDisplay> MediaItemsDisplay
    {
        get
        {
            if (cachedDisplayList == null || cachedDisplayList.Count != mediaItems.Count)
            {
                cachedDisplayList = new List<MediaItemDisplay>();
                for (int i = 0; i < mediaItems.Count; i++)
                {                   
                    cachedDisplayList.Add(new MediaItemDisplay("Image " + (i + 1).ToString(), mediaItems[i].url));
                }
            }
            return cachedDisplayList;
        }
        set
        {
            // Only URLs are copied, matched by index up to the shorter list, so extra rows in
            // either list are ignored. Each changed URL restarts the debounce, so several edits
            // lead to one update. The incoming list becomes the cache and is returned while the
            // counts still match.
            if (value != null)
            {
                // Update URLs and schedule updates for changed items
                for (int i = 0; i < value.Count && i < mediaItems.Count; i++)
                {
                    if (mediaItems[i].url != value[i].url)
                    {
                        mediaItems[i].url = value[i].url;
                        ScheduleContentUpdate();
                    }
                }
                cachedDisplayList = value;
            }
        }
    }

    public float ActivationRadius
    {
        get
        {
            return activationRadius;
        }
        set
        {
            // Assigning the same radius does nothing, so it does not restart the debounce timer.
            if (activationRadius != value)
            {
                Debug.Log("ActivationRadius changed: " + value, this.gameObject);
                activationRadius = value;
                ScheduleContentUpdate();
            }
        }
    }
    private List<MediaItemDisplay> cachedDisplayList;


    private MediaWall _mediaWall;
    private MediaWallController _mediaWallController;
    private WorkspaceObject _wo;
    /// <summary>
    /// These lookups search again on each access until a component is found, and Unity's null check
    /// also covers a destroyed component.
    /// </summary>
    private MediaWall mediaWall
    {
        get
        {
            if(_mediaWall == null)
            {
                _mediaWall = GetComponentInChildren<MediaWall>();
            }
            return _mediaWall;
        }
    }
    private MediaWallController mediaWallController
    {
        get
        {
            if(_mediaWallController == null)
            {
                _mediaWallController = GetComponentInChildren<MediaWallController>();
            }
            return _mediaWallController;
        }
    }

    private WorkspaceObject wo
    {
        get
        {
            if(_wo == null)
            {
                _wo = GetComponent<WorkspaceObject>();
            }
            return _wo;
        }
    }
    /// <summary>
    /// True while this component is pushing its own change. UpdateContentLocal() then keeps
    /// mediaItems instead of rebuilding them from the WorkspaceObject, and UpdateContent stops any
    /// earlier run.
    /// </summary>
    private bool isChangingContent = false;
    private Coroutine pendingUpdateCoroutine;
    /// <summary>
    /// The first yield delays reading the WorkspaceObject fields to the next frame. The MediaWall
    /// child must carry a network identity component, whose netId is given to the controller.
    /// </summary>
    private IEnumerator Start()
    {
        yield return null;
        isChangingContent = false;
        if (mediaWall == null)
        {
            Debug.LogError("MW MediaWall component not found in children.");
            yield break;
        }
        mediaWallController.SetDataHolderID(mediaWall.GetComponent<Melritec.Spaces.SpacesNetworkIdentity>().netId);
        
        // Load media wall data from WorkspaceObject
        activationRadius = wo.mediaWallActivationRadius;
        Debug.Log($"MW Loading from WorkspaceObject: mediaWallImageIds length={wo.mediaWallImageIds?.Length ?? -1}, mediaWallURLs length={wo.mediaWallURLs?.Length ?? -1}");
        mediaItems = new List<MediaItem>();
        // Missing entries are padded with "". For example, 3 IDs and 1 URL give 3 items, and items
        // 2 and 3 get an empty URL. A null array counts as length 0.
        int maxCount = Mathf.Max(wo.mediaWallImageIds?.Length ?? 0, wo.mediaWallURLs?.Length ?? 0);
        Debug.Log($"MW maxCount: {maxCount}");
        for (int i = 0; i < maxCount; i++)
        {
            string imageId = (wo.mediaWallImageIds != null && i < wo.mediaWallImageIds.Length) ? wo.mediaWallImageIds[i] : "";
            string url = (wo.mediaWallURLs != null && i < wo.mediaWallURLs.Length) ? wo.mediaWallURLs[i] : "";
            Debug.Log($"MW Loading item {i}: imageId='{imageId}', url='{url}'");
            mediaItems.Add(new MediaItem(imageId, url));
        }
        
        Debug.Log($"MW Loaded {mediaItems.Count} media items");
        
        // Clear cache to force rebuild for UI
        cachedDisplayList = null;

        // With no stored items, no load starts. Otherwise the load runs one frame later with
        // isChangingContent false, so UpdateContentLocal resyncs from the same arrays first.
        if (mediaItems.Count > 0)
        {
            yield return null;
            UpdateContentLocal();
        }
    }
    public void Nothing()
    {
    }
    /// <summary>
    /// UpdateContent writes the now-empty arrays to the WorkspaceObject once authority is held or
    /// its wait ends, and clears the wall's content.
    /// </summary>
    public void ResetMediaList()
    {
        mediaItems.Clear();
        cachedDisplayList = null;
        UpdateContent();
        RefreshInspector();
    }

    private RectTransform popup;
    private Transform m_contentBrowserWindow = null;

    /// <summary>
    /// Keeps the window handle so AddMedia can close it. The first RegionPopupBehaviour found in
    /// the scene is centred and has this manager registered with its MediaListManager.
    /// </summary>
    public void OpenContentBrowser()
    {
        var windowManager = IOC.Resolve<IWindowManager>();

        m_contentBrowserWindow = windowManager.CreatePopup("SpacesMediaBrowserRTE", new Vector2(500, -200), false, 10, 10);
        
        popup = FindObjectOfType<RegionPopupBehaviour>().GetComponent<RectTransform>();
        popup.pivot = new Vector2(0.5f, 0.5f);
        popup.localPosition = new Vector3(0, 0, 0);

        popup.GetComponentInChildren<MediaListManager>().SetMediaWallContentManager(this);
    }

    /// <summary>
    /// The new item starts with an empty URL. The browser closes, both arrays are rebuilt from
    /// every item with validated URLs and null values stored as "", and the reload starts a frame
    /// later.
    /// </summary>
    public void AddMedia(string mediaId)
    {
        // Add the media to the list
        mediaItems.Add(new MediaItem(mediaId, ""));
        cachedDisplayList = null;

        var windowManager = IOC.Resolve<IWindowManager>();

        if (m_contentBrowserWindow != null)
        {
            windowManager.DestroyWindow(m_contentBrowserWindow);
            m_contentBrowserWindow = null;
        }
        
        // Save to WorkspaceObject
        List<string> ids = new List<string>();
        List<string> urls = new List<string>();
        foreach (var item in mediaItems)
        {
            ids.Add(item.imageID ?? "");
            urls.Add(item.GetValidatedUrl() ?? "");
        }
        wo.mediaWallImageIds = ids.ToArray();
        wo.mediaWallURLs = urls.ToArray();

        StartCoroutine(LoadNewlyAddedMedia());

        RefreshInspector();
        Debug.Log("Media with ID " + mediaId + " added to MediaWall.", this.gameObject);
    }
    /// <summary>
    /// Restarts the single loading pass with the new IDs and holds isChangingContent true for half
    /// a second. Any UpdateContentLocal() call in that window skips rebuilding mediaItems from the
    /// WorkspaceObject.
    /// </summary>
    private IEnumerator LoadNewlyAddedMedia()
    {
        yield return null;
        isChangingContent = true;
        if (localUpdate != null) StopCoroutine(localUpdate);
        localUpdate = StartCoroutine(UpdateContentLocal(new List<string>(wo.mediaWallImageIds)));
        yield return new WaitForSeconds(0.5f);

        isChangingContent = false;
    }
    
    /// <summary>
    /// Does nothing when no runtime editor is registered. Otherwise it needs an ExposeToEditor
    /// component on this object to reload the inspector with current values.
    /// </summary>
    public void RefreshInspector()
    {
        var runtimeEditor = IOC.Resolve<IRuntimeEditor>();
        if (runtimeEditor != null)
        {
            runtimeEditor.ActivateWindow(RuntimeWindowType.Scene);

            GetComponent<ExposeToEditor>().ReloadComponentEditor(this, true);
        }
    }
    
    /// <summary>
    /// Each call cancels the pending timer and starts a new one. Three edits within a second
    /// therefore give one update, one second after the last edit.
    /// </summary>
    private void ScheduleContentUpdate()
    {
        if (pendingUpdateCoroutine != null) StopCoroutine(pendingUpdateCoroutine);
        pendingUpdateCoroutine = StartCoroutine(DebouncedUpdate());
    }
    
    /// <summary>
    /// This path corrects URLs, saves the radius and both arrays, and a frame later asks the
    /// controller to refresh the wall's current content; it fetches no image URLs. The inspector is
    /// reloaded only when a URL was corrected, so the corrected text becomes visible.
    /// </summary>
    private IEnumerator DebouncedUpdate()
    {
        yield return new WaitForSeconds(1f);
        pendingUpdateCoroutine = null;
        
        // Validate URLs and track if any were corrected
        bool urlsWereCorrected = false;
        for (int i = 0; i < mediaItems.Count; i++)
        {
            if (!string.IsNullOrEmpty(mediaItems[i].url))
            {
                string originalUrl = mediaItems[i].url;
                string correctedUrl = mediaItems[i].GetValidatedUrl();
                if (originalUrl != correctedUrl)
                {
                    mediaItems[i].url = correctedUrl;
                    urlsWereCorrected = true;
                    Debug.LogWarning($"URL for Image {i + 1} was automatically corrected from '{originalUrl}' to '{correctedUrl}'", this);
                }
            }
        }
        
        // Save to WorkspaceObject
        wo.mediaWallActivationRadius = activationRadius;
        mediaWall.activationRadius = activationRadius;
        List<string> ids = new List<string>();
        List<string> urls = new List<string>();
        foreach (var item in mediaItems)
        {
            ids.Add(item.imageID ?? "");
            urls.Add(item.GetValidatedUrl() ?? "");
        }
        wo.mediaWallImageIds = ids.ToArray();
        wo.mediaWallURLs = urls.ToArray();
        
        yield return null;
        mediaWallController.UpdateMediaWallContent();
        
        // Refresh inspector AFTER update to show the corrected values in UI
        if (urlsWereCorrected)
        {
            RefreshInspector();
        }
    }

    private Coroutine updateContent;
    
    /// <summary>
    /// RequestAuthority is called before the coroutine starts, so the wait inside it can end early.
    /// An earlier run is stopped only while isChangingContent is set.
    /// </summary>
    public void UpdateContent()
    {
        wo.RequestAuthority();
        Debug.Log("UpdateContent");
        if (isChangingContent && updateContent != null)
        {
            StopCoroutine(updateContent);
        }
        updateContent = StartCoroutine(UpdateMediaWallContent());
    }

    private IEnumerator UpdateMediaWallContent()
    {
        isChangingContent = true;
        // wait for authority (max 8 seconds)
        float maxWaitTime = 8f;
        float waitStartTime = Time.time;
        // Stops when authority arrives or 8 seconds have passed, and carries on either way. A wait
        // begun at Time.time 10 ends by 18 at the latest.
        while (!wo.HasStateAuthority && (Time.time - waitStartTime < maxWaitTime))
        {
            yield return null;
        }
        yield return null;
        Debug.Log("Update Media Wall Content");
        // Gives the wall a new, empty content list; the reload below fills it.
        mediaWall.mediaContent = new List<MediaContent>();
        
        // Validate URLs and track if any were corrected
        for (int i = 0; i < mediaItems.Count; i++)
        {
            if (!string.IsNullOrEmpty(mediaItems[i].url))
            {
                string originalUrl = mediaItems[i].url;
                string correctedUrl = mediaItems[i].GetValidatedUrl();
                if (originalUrl != correctedUrl)
                {
                    mediaItems[i].url = correctedUrl;
                    Debug.LogWarning($"URL for Image {i + 1} was automatically corrected from '{originalUrl}' to '{correctedUrl}'", this);
                }
            }
        }
        
        // Save to WorkspaceObject
        wo.mediaWallActivationRadius = activationRadius;
        List<string> ids = new List<string>();
        List<string> urls = new List<string>();
        foreach (var item in mediaItems)
        {
            ids.Add(item.imageID ?? "");
            urls.Add(item.GetValidatedUrl() ?? "");
        }

        wo.mediaWallImageIds = ids.ToArray();
        wo.mediaWallURLs = urls.ToArray();
        // UpdateContentLocal() only starts a coroutine, so the finally block clears the flag
        // before the images have loaded. The flag is also cleared if that call throws.
        try
        {
            UpdateContentLocal();
        }
        finally
        {
            isChangingContent = false;
            Debug.Log("Finished loading URLs for this media wall.", this.gameObject);
        }
    }
    
    private Coroutine localUpdate;
    /// <summary>
    /// The ID array is copied into a new list so this pass loads a fixed set of IDs. Any earlier
    /// pass is stopped first, so only one runs at a time.
    /// </summary>
    public void UpdateContentLocal()
    {
        // Sync from WorkspaceObject if we're not initiating the change ourselves
        if (!isChangingContent)
        {
            SyncMediaItemsFromWorkspaceObject();
        }
        
        if (localUpdate != null) StopCoroutine(localUpdate);
        localUpdate = StartCoroutine(UpdateContentLocal(new List<string>(wo.mediaWallImageIds)));
    }

    /// <summary>
    /// Uses the same padding rule as Start: the longer array sets the count and missing entries
    /// become "". The display cache is dropped so the editor list is rebuilt.
    /// </summary>
    private void SyncMediaItemsFromWorkspaceObject()
    {
        // Rebuild mediaItems from WorkspaceObject arrays
        mediaItems.Clear();
        int maxCount = Mathf.Max(wo.mediaWallImageIds?.Length ?? 0, wo.mediaWallURLs?.Length ?? 0);
        for (int i = 0; i < maxCount; i++)
        {
            string imageId = (wo.mediaWallImageIds != null && i < wo.mediaWallImageIds.Length) ? wo.mediaWallImageIds[i] : "";
            string url = (wo.mediaWallURLs != null && i < wo.mediaWallURLs.Length) ? wo.mediaWallURLs[i] : "";
            mediaItems.Add(new MediaItem(imageId, url));
        }
        cachedDisplayList = null;
        Debug.Log($"MW SyncMediaItemsFromWorkspaceObject: Synced {mediaItems.Count} items");
    }
    
    /// <summary>
    /// Only IDs exactly 32 characters long are requested; any other ID, including "", is skipped
    /// silently. Requests run one after another. A response with no URL is logged and skipped, so
    /// the wall keeps the order of the IDs that did succeed. The controller refreshes once, after
    /// the last request.
    /// </summary>
    private IEnumerator UpdateContentLocal(List<string> imageIds)
    {
        mediaWall.activationRadius = activationRadius;
        mediaWall.mediaContent.Clear();
        foreach (string imageID in imageIds)
        {
            if (imageID != null && imageID.Length == 32)
            {
                Debug.Log("Starting to load imageURL: " + imageID, this.gameObject);

                string url = null;
                Melritec.Spaces.Platform.ServerCommunicationCore.PlatformRequest urlRequest = SpacesPlatformClient.instance.GetMediaURL((SpacesPlatformClient.ApiMessage msg) =>
                {
                    url = msg.media_file_url;
                }, null, imageID);
                
                yield return new WaitUntil(() => urlRequest.isDone);
                
                if (url == null)
                {
                    Debug.LogError("Failed to retrieve backend URL for media wall image: " + imageID);
                    continue;
                }
                
                Debug.Log("Successfully retrieved backend URL for media wall image: " + url, this.gameObject);

                MediaContent photo = new MediaContent();
                photo.type = ContentType.IMAGE;
                photo.fileURL = url;
                mediaWall.mediaContent.Add(photo);
            }

        }
        // Finished loading all media wall images
        mediaWallController.UpdateMediaWallContent();
    }
}
