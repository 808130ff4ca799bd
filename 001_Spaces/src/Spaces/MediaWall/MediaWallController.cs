/*
 * Drives a networked, paged media wall. It finds a content holder, first in its parents and then
 * by the network ID set through SetDataHolderID, copies the holder's pose and activation radius,
 * and rebuilds one image or video page plus one indicator dot per media entry. Walls under a
 * WorkspaceObject build their pages at once. Other walls first resolve media IDs to URLs through
 * the platform client. The visible page follows the networked ActivePage: Next and Previous store
 * a pending step and apply it once this client holds state authority. Each frame the local
 * player's distance shows or hides the pages, and the controls fade in on hover.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fusion;
using Melritec.Spaces;
using Melritec.Spaces.Platform;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Spaces.Common.Unity;

namespace Spaces.MediaWall
{
    /// <summary>
    /// Networked media wall whose selected page is shared through the ActivePage property; pages
    /// are rebuilt from a Melritec.Spaces.MediaWall content holder found in the parents or by
    /// network ID.
    /// </summary>
    public class MediaWallController : NetworkBehaviour, IStateAuthorityChanged, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Parent of all page instances. It is hidden at each setup and afterwards shown only by
        /// the distance check in ManageMediaWallActivity.
        /// </summary>
        [SerializeField] private Transform pageHolder;
        [Space, SerializeField] private GameObject imagePagePrefab;
        [SerializeField] private GameObject videoPagePrefab;

        [Space, SerializeField] private Transform pointListHolder;
        [SerializeField] private GameObject listPointPrefab;
        /// <summary>
        /// Built pages and their indicator dots share indexes: FinalizePagesSetup adds one dot per
        /// page, and UpdatePageSelection reads points[i] for each page i.
        /// </summary>
        private readonly List<GameObject> contentPages = new List<GameObject>();
        private readonly List<Image> points = new List<Image>();

        [Space]
        [SerializeField] private Button prevButton;
        [SerializeField] private Button nextButton;
        [SerializeField] private Toggle muteToggle;
        [SerializeField] private GameObject emptyText;
        [SerializeField] private GameObject linkButton;

        [Header("Controls Fade Settings")]
        [SerializeField] private CanvasGroup controlsCanvasGroup;
        [SerializeField] private float fadeDuration = 0.3f;
        [SerializeField] private float fadeOutDelay = 1.0f;
        /// <summary>
        /// Handle of the running fade. Each new fade stops it first, so only one coroutine writes
        /// the alpha at a time.
        /// </summary>
        private Coroutine fadeCoroutine;
        /// <summary>
        /// Set on pointer enter and exit. The delayed fade-out reads it after its wait and skips
        /// the fade if the pointer is back over the wall.
        /// </summary>
        private bool isHovering = false;

        /// <summary>
        /// Distance from the local player within which pages are shown. It is replaced by the
        /// holder's value when a holder is found.
        /// </summary>
        private float activationRadius = 5f;
        private WorkspaceObject workspaceObject;
        /// <summary>
        /// True when a WorkspaceObject sits in the parents. The lookup is cached once found, and it
        /// is repeated on each read while none exists. Such walls build pages from the stored URLs
        /// without resolving IDs, and they show the empty text rather than an error when no content
        /// is found.
        /// </summary>
        private bool IsWorkspaceMediaWall
        {
            get
            {
                if (workspaceObject == null)
                    workspaceObject = GetComponentInParent<WorkspaceObject>();
                return workspaceObject != null;
            }
        }

        private Melritec.Spaces.MediaWall mediaWallContent; // The content

        // Network properties for synchronization
        [Networked] public uint SpacesNetIdOfDataHolder { get; set; } // Spaces network ID for media wall content

        /// <summary>
        /// Guards SetupMediaWall against re-entry while a setup is running.
        /// </summary>
        private bool isSettingUp;
        /// <summary>
        /// Kept so that a new setup can stop a still-running async build before starting another.
        /// </summary>
        private Coroutine preparePagesCoroutine;

        public Melritec.Spaces.MediaWall MediaWallContent // The content from a wall instance
        {
            get => mediaWallContent;
        }

        /// <summary>
        /// Cached once for all controllers. The scene search runs on each read until a local avatar
        /// exists, and after that the cached one is returned.
        /// </summary>
        private static SpacesAvatarSyncFusion _localPlayer;
        public static SpacesAvatarSyncFusion LocalPlayer
        {
            get
            {
                if (_localPlayer == null)
                {
                    foreach (var player in FindObjectsOfType<SpacesAvatarSyncFusion>())
                    {
                        if (player.isLocalPlayer())
                        {
                            _localPlayer = player;
                        }
                    }
                }

                return _localPlayer;
            }
        }


        private void Start()
        {
            // Builds from whatever holder can be reached now. UpdateMediaWallContent runs the same
            // setup again, so a holder that becomes reachable later, such as through a newly set
            // SpacesNetIdOfDataHolder, can still be picked up.
            SetupMediaWall();
            InitializeControlsFade();
        }

        private void Update()
        {
            ManageMediaWallActivity();
        }

        #region Controls Fade Functions

        /// <summary>
        /// Starts the controls hidden and unclickable, so they appear only through hover fades.
        /// FinalizePagesSetup also calls this after each page build, which hides any controls that
        /// were visible.
        /// </summary>
        private void InitializeControlsFade()
        {
            if (controlsCanvasGroup != null)
            {
                controlsCanvasGroup.alpha = 0f;
                controlsCanvasGroup.interactable = false;
                controlsCanvasGroup.blocksRaycasts = false;
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            isHovering = true;
            FadeControlsIn();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            isHovering = false;
            FadeControlsOut();
        }

        private void FadeControlsIn()
        {
            if (controlsCanvasGroup == null) return;

            if (fadeCoroutine != null)
                StopCoroutine(fadeCoroutine);

            // Starts from the current alpha, so a fade that interrupts another continues from
            // where it stopped instead of jumping.
            fadeCoroutine = StartCoroutine(FadeCanvasGroup(controlsCanvasGroup, controlsCanvasGroup.alpha, 1f, fadeDuration, true));
        }

        private void FadeControlsOut()
        {
            if (controlsCanvasGroup == null) return;

            if (fadeCoroutine != null)
                StopCoroutine(fadeCoroutine);

            fadeCoroutine = StartCoroutine(FadeControlsOutWithDelay());
        }

        /// <summary>
        /// Example with the defaults: the pointer leaves, the coroutine waits 1 s, then fades to 0
        /// over 0.3 s. The isHovering check skips the fade if the pointer is over the wall once the
        /// wait ends.
        /// </summary>
        private IEnumerator FadeControlsOutWithDelay()
        {
            yield return new WaitForSeconds(fadeOutDelay);

            if (!isHovering)
            {
                yield return FadeCanvasGroup(controlsCanvasGroup, controlsCanvasGroup.alpha, 0f, fadeDuration, false);
            }
        }

        /// <summary>
        /// Interaction is switched on at the start of a fade-in but off only at the end of a
        /// fade-out, so the controls stay clickable while they are visible. Example: with a
        /// duration of 0.3 and 0.15 elapsed, t is 0.5 and alpha is halfway between start and
        /// target.
        /// </summary>
        private IEnumerator FadeCanvasGroup(CanvasGroup canvasGroup, float startAlpha, float targetAlpha, float duration, bool enableInteraction)
        {
            float elapsed = 0f;

            if (enableInteraction)
            {
                canvasGroup.interactable = true;
                canvasGroup.blocksRaycasts = true;
            }

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                canvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, t);
                yield return null;
            }

            // Sets the target even when duration is zero or negative, because in that case the
            // loop never runs.
            canvasGroup.alpha = targetAlpha;

            if (!enableInteraction)
            {
                canvasGroup.interactable = false;
                canvasGroup.blocksRaycasts = false;
            }

            // Clears the handle so later fades see no running coroutine. When this runs nested
            // inside FadeControlsOutWithDelay, it clears that outer coroutine's handle.
            fadeCoroutine = null;
        }

        #endregion

        /// <summary>
        /// Only stores the networked ID. Content is not reloaded until SetupMediaWall runs again,
        /// through Start or UpdateMediaWallContent.
        /// </summary>
        public void SetDataHolderID(uint dataHolderID)
        {
            Debug.Log("MW SETTING DATA HOLDER ID: " + dataHolderID);
            SpacesNetIdOfDataHolder = dataHolderID;
        }

        public void UpdateMediaWallContent()
        {
            Debug.Log("MW Update Media Wall Content: " + SpacesNetIdOfDataHolder);
            SetupMediaWall();
        }

        /// <summary>
        /// The order matters. The mute listener is replaced first. Content is loaded next, which
        /// sets mediaWallContent and activationRadius. Only then are the pages rebuilt. Hiding
        /// pageHolder first keeps the new pages unseen until the next distance check shows them.
        /// </summary>
        private void SetupMediaWall()
        {
            Debug.Log("MW SetupMediaWall()");
            if (isSettingUp)
                return;

            isSettingUp = true;
            pageHolder.gameObject.SetActive(false);
            // Removing the old listeners first keeps repeated setups from stacking MuteMedia
            // listeners.
            muteToggle.onValueChanged.RemoveAllListeners();
            muteToggle.onValueChanged.AddListener(MuteMedia);
            LoadSettingsFromContent();
            PreparePages();
            // For non-workspace walls the page build continues in a coroutine after this flag is
            // cleared, so the guard covers only the synchronous part of the setup.
            isSettingUp = false;
        }

        /// <summary>
        /// Pushes the toggle state to every built video page. Image pages have no VideoController,
        /// so they are skipped.
        /// </summary>
        private void MuteMedia(bool state)
        {
            for (int i = 0; i < contentPages.Count; i++)
            {
                if (contentPages[i].TryGetComponent(out VideoController componentVideo))
                {
                    componentVideo.MuteVideo(state, i);
                }
            }
        }

        /// <summary>
        /// A holder under a MediaWallContentManager in the parents wins. Otherwise, if an ID is
        /// set, it uses the object whose network ID matches SpacesNetIdOfDataHolder; an ID of 0
        /// skips this search. When nothing is found, mediaWallContent keeps its previous value.
        /// </summary>
        private void LoadSettingsFromContent()
        {
            Debug.Log($"MW LoadSettingsFromContent START. this.gameObject={gameObject.name}");
            GameObject mediaWallToDisplay = null;

            // First try to find MediaWallContentManager in parent hierarchy
            var contentManager = GetComponentInParent<MediaWallContentManager>();
            if (contentManager != null)
            {
                mediaWallToDisplay = contentManager.GetComponentInChildren<Melritec.Spaces.MediaWall>()?.gameObject;
                Debug.Log($"MW Found MediaWall via parent hierarchy: {(mediaWallToDisplay != null ? mediaWallToDisplay.name : "null")}");
            }

            // Fallback: search by netId
            if (mediaWallToDisplay == null && SpacesNetIdOfDataHolder != 0)
            {
                Debug.Log($"MW Searching for MediaWall by netId: {SpacesNetIdOfDataHolder}");
                // The search includes inactive objects, because a holder is deactivated below once
                // it is used; a later setup can still find it.
                foreach (var networkId in FindObjectsOfType<SpacesNetworkIdentity>(true))
                {
                    if (networkId.netId == SpacesNetIdOfDataHolder)
                    {
                        mediaWallToDisplay = networkId.gameObject;
                        Debug.Log($"MW Found MediaWall by netId: {mediaWallToDisplay.name}");
                    }
                    if (mediaWallToDisplay != null)
                        break;
                }
            }

            if (mediaWallToDisplay != null)
            {
                mediaWallContent = mediaWallToDisplay.GetComponent<Melritec.Spaces.MediaWall>();
                // When the holder is a separate object, the holder is hidden and this wall takes
                // its position and rotation, so the networked wall appears in the holder's place.
                if (!mediaWallToDisplay.gameObject.Equals(gameObject))
                {
                    mediaWallToDisplay.SetActive(false);
                    transform.position = mediaWallContent.transform.position;
                    transform.rotation = mediaWallContent.transform.rotation;
                }

                // Example: a holder radius of 8 makes the pages appear within 8 units and hide
                // beyond 8.1.
                activationRadius = mediaWallContent.activationRadius;

                Debug.Log($"MW LoadSettingsFromContent END. mediaWallContent.mediaContent.Count={mediaWallContent.mediaContent.Count}");
            }
            else if (!IsWorkspaceMediaWall)
            {
                Debug.LogError($"MW Media wall content holder for spaces network id: {SpacesNetIdOfDataHolder} has not been found.");
            }
        }

        /// <summary>
        /// Destroys the old pages and dots before reading content, so each call starts from an
        /// empty wall. With no content, workspace walls show the empty text, other walls log an
        /// error, and nothing is built. Otherwise, non-workspace walls build through
        /// PreparePagesAsync, which resolves media IDs first. Workspace walls build at once.
        /// </summary>
        private void PreparePages()
        {
            Debug.Log($"MW PreparePages called. mediaWallContent: {(mediaWallContent != null ? "exists" : "null")}, content count: {(mediaWallContent != null ? mediaWallContent.mediaContent.Count : 0)}");

            // Clear previous pages and points
            if (contentPages?.Count > 0)
            {
                // Destroy takes effect at the end of the frame, so the old objects linger until
                // then. The lists are cleared immediately so that new pages start at index 0.
                for (int i = contentPages.Count - 1; i >= 0; i--)
                {
                    Destroy(contentPages[i]);
                }
                contentPages.Clear();
            }

            if (points?.Count > 0)
            {
                for (int i = points.Count - 1; i >= 0; i--)
                {
                    Destroy(points[i].gameObject);
                }
                points.Clear();
            }

            // Handle null content
            if (mediaWallContent == null)
            {
                Debug.Log("MW mediaWallContent is NULL");
                if (!IsWorkspaceMediaWall) // Prefabs will have the media wall content in those cases
                {
                    Debug.LogError("MW No media wall content is referenced.");
                }
                else
                {
                    if (emptyText != null)
                    {
                        emptyText.SetActive(true);
                    }
                }
                return;
            }
            else
            {
                // The empty text follows the entry count, not the number of pages actually built.
                // Entries that fail to resolve or convert to an empty URL leave no page.
                if (mediaWallContent.mediaContent.Count > 0)
                {
                    Debug.Log($"MW mediaWallContent has {mediaWallContent.mediaContent.Count} items, hiding emptyText");
                    if (emptyText != null)
                    {
                        emptyText.SetActive(false);
                    }
                }
                else
                {
                    Debug.Log($"MW mediaWallContent exists but has 0 items, showing emptyText");
                    if (emptyText != null)
                    {
                        emptyText.SetActive(true);
                    }
                }
            }

            if (!IsWorkspaceMediaWall) // This will be the case for Media Walls Prefab ie not dropped on the ground
            {
                // Stopping the previous build keeps two coroutines from appending pages to the
                // same lists.
                if (preparePagesCoroutine != null) StopCoroutine(preparePagesCoroutine);
                preparePagesCoroutine = StartCoroutine(PreparePagesAsync());
            }
            else
            {
                PreparePagesSync();
            }
        }

        /// <summary>
        /// Uses each fileURL as given. Entries whose type is neither VIDEO nor IMAGE add no page.
        /// </summary>
        private void PreparePagesSync()
        {
            bool containsVideo = false;
            foreach (var media in mediaWallContent.mediaContent)
            {
                switch (media.type)
                {
                    case Melritec.Spaces.MediaWall.ContentType.VIDEO:
                        containsVideo = true;
                        SetupVideoPage(media);
                        break;
                    case Melritec.Spaces.MediaWall.ContentType.IMAGE:
                        SetupImagePage(media);
                        break;
                }
            }

            FinalizePagesSetup(containsVideo);
        }

        /// <summary>
        /// Each entry gets a slot at its own index, so pages keep content order even though
        /// resolutions finish in any order. Example: for entries [ID, URL, ID] where the first ID
        /// fails, the slots become [null, URL, resolved], and two pages are built in that order.
        /// </summary>
        private IEnumerator PreparePagesAsync()
        {
            // First pass: resolve all mediaIDs and prepare content
            List<Melritec.Spaces.MediaWall.MediaContent> resolvedContent = new List<Melritec.Spaces.MediaWall.MediaContent>();
            List<Coroutine> resolutionCoroutines = new List<Coroutine>();

            // Start all mediaID resolutions in parallel
            foreach (var media in mediaWallContent.mediaContent)
            {
                // A slot that is still null after the wait means its resolve failed or timed out,
                // and the second pass skips it.
                resolvedContent.Add(null); // Placeholder to maintain order
                int currentIndex = resolvedContent.Count - 1;

                if (media.IsMediaID())
                {
                    Debug.Log($"MW Resolving mediaID at index {currentIndex}: {media.fileURL}");
                    // A copy per loop pass for the lambda, so each callback writes into its own
                    // slot.
                    var capturedIndex = currentIndex; // Capture for closure
                    Coroutine resolveCoroutine = StartCoroutine(
                        ResolveMediaID(media, capturedIndex, (resolvedIndex, resolvedContentItem) =>
                        {
                            resolvedContent[resolvedIndex] = resolvedContentItem;
                        })
                    );
                    resolutionCoroutines.Add(resolveCoroutine);
                }
                else
                {
                    // Non-mediaID content, use as-is
                    Debug.Log($"MW Using URL directly at index {currentIndex}: {media.fileURL}");
                    // A new object holding only the URL and type, the same shape that
                    // ResolveMediaID produces.
                    resolvedContent[currentIndex] = new Melritec.Spaces.MediaWall.MediaContent
                    {
                        fileURL = media.fileURL,
                        type = media.type
                    };
                }
            }

            // Wait for all resolutions to complete
            foreach (var coroutine in resolutionCoroutines)
            {
                // The resolutions run concurrently, so waiting on each one in turn ends once the
                // slowest has finished.
                yield return coroutine;
            }

            // Second pass: setup pages in order
            bool containsVideo = false;
            foreach (var content in resolvedContent)
            {
                if (content == null)
                {
                    Debug.LogWarning("MW Skipping null content (failed to resolve)");
                    continue;
                }

                switch (content.type)
                {
                    case Melritec.Spaces.MediaWall.ContentType.VIDEO:
                        containsVideo = true;
                        SetupVideoPage(content);
                        break;
                    case Melritec.Spaces.MediaWall.ContentType.IMAGE:
                        SetupImagePage(content);
                        break;
                }
            }

            FinalizePagesSetup(containsVideo);
        }

        /// <summary>
        /// Asks the platform client for the download URL of the ID held in fileURL and waits up to
        /// 10 seconds. onResolved runs only on success. On an error, an empty reply or a timeout,
        /// the coroutine ends without calling it, which leaves the caller's slot null.
        /// </summary>
        private IEnumerator ResolveMediaID(Melritec.Spaces.MediaWall.MediaContent content, int index, System.Action<int, Melritec.Spaces.MediaWall.MediaContent> onResolved)
        {
            string fetchedUrl = null;
            bool requestDone = false;

            SpacesPlatformClient.instance.GetMediaURL(
                (msg) =>
                {
                    fetchedUrl = msg.media_file_url;
                    requestDone = true;
                },
                (error) =>
                {
                    Debug.LogError("MW Failed to fetch URL for mediaID: " + content.fileURL + ". Error: " + error);
                    requestDone = true;
                },
                content.fileURL  // This is actually the mediaID
            );

            // Wait for the request to complete (with timeout)
            float timeout = 10.0f;
            float startTime = Time.time;
            // Time.time is scaled game time, so the timeout stretches when the time scale is
            // lowered.
            yield return new WaitUntil(() => requestDone || (Time.time - startTime > timeout));

            if (!requestDone)
            {
                Debug.LogError($"MW Timeout while resolving mediaID: {content.fileURL}");
                yield break;
            }

            // The error callback also sets requestDone, so a failed request arrives here with
            // fetchedUrl still null.
            if (string.IsNullOrEmpty(fetchedUrl))
            {
                Debug.LogError($"MW Failed to resolve mediaID to URL: {content.fileURL}");
                yield break;
            }

            Debug.Log($"MW Successfully resolved mediaID to URL at index {index}: {fetchedUrl}");

            // Call the callback with the resolved content at the correct index
            var resolvedContent = new Melritec.Spaces.MediaWall.MediaContent
            {
                fileURL = fetchedUrl,
                type = content.type
            };

            onResolved?.Invoke(index, resolvedContent);
        }

        /// <summary>
        /// Runs once per build, after all pages exist. It adds one dot per page, white for
        /// ActivePage and grey for the rest, and shows only the active page. The mute toggle
        /// appears only if a video entry was processed. The arrows and dots appear only with two or
        /// more pages: one page hides them, three pages show them.
        /// </summary>
        private void FinalizePagesSetup(bool containsVideo)
        {
            // Instantiate list points
            for (int i = 0; i < contentPages.Count; i++)
            {
                // ActivePage is networked state, so a rebuilt wall opens on the shared page rather
                // than on the first page.
                contentPages[i].SetActive(i == ActivePage);

                var point = Instantiate(listPointPrefab, pointListHolder, false).GetComponent<Image>();
                points.Add(point);
                point.color = (i == ActivePage ? Color.white : Color.grey);
            }

            if (containsVideo)
            {
                muteToggle.gameObject.SetActive(true);
            }
            else
            {
                muteToggle.gameObject.SetActive(false);
            }

            // Setup buttons
            if (contentPages.Count > 1)
            {
                pointListHolder.gameObject.SetActive(true);
                prevButton.gameObject.SetActive(true);
                nextButton.gameObject.SetActive(true);

                // Clearing first keeps repeated builds from adding duplicate click handlers.
                prevButton.onClick.RemoveAllListeners();
                nextButton.onClick.RemoveAllListeners();

                prevButton.onClick.AddListener(PreviousPage);
                nextButton.onClick.AddListener(NextPage);
            }
            else
            {
                pointListHolder.gameObject.SetActive(false);
                prevButton.gameObject.SetActive(false);
                nextButton.gameObject.SetActive(false);
            }

            // Hides the controls again after each rebuild, until the next hover.
            InitializeControlsFade();

            // Update link button visibility for initial page
            UpdateLinkButtonVisibility();

            Debug.Log($"MW PreparePages finished: contentPages.Count={contentPages.Count}, pageHolder.activeSelf={pageHolder.gameObject.activeSelf}, activationRadius={activationRadius}");
        }

        /// <summary>
        /// Skips the entry when the converted URL is empty, so the page list can end up shorter
        /// than the content list. The VideoController receives only the URL here; its OnEnable does
        /// the preparation.
        /// </summary>
        private void SetupVideoPage(Melritec.Spaces.MediaWall.MediaContent content)
        {
            string directDownloadURL = MediaWallUtility.ConvertURLToDirectDownloadLink(content.fileURL);
            if (string.IsNullOrEmpty(directDownloadURL))
            {
                Debug.LogError("URL is null or empty. Content: " + content.fileURL);
                return;
            }

            var componentVideoPage = Instantiate(videoPagePrefab, pageHolder, false);
            contentPages.Add(componentVideoPage);
            componentVideoPage.GetComponent<VideoController>().SetupVideo(directDownloadURL);
        }

        /// <summary>
        /// Uses the same URL conversion and skip rule as SetupVideoPage.
        /// </summary>
        private void SetupImagePage(Melritec.Spaces.MediaWall.MediaContent content)
        {
            string directDownloadURL = MediaWallUtility.ConvertURLToDirectDownloadLink(content.fileURL);
            if (String.IsNullOrEmpty(directDownloadURL))
            {
                Debug.LogError("MW URL is null or empty. Content: " + content.fileURL);
                return;
            }

            var componentImagePage = Instantiate(imagePagePrefab, pageHolder, false);
            contentPages.Add(componentImagePage);
            componentImagePage.GetComponent<ImageController>().SetURL(directDownloadURL);
            // Built under an active holder, the page ran OnEnable before its URL; FinalizePagesSetup activates it again.
            componentImagePage.SetActive(false);
        }

        /// <summary>
        /// Shows pages only near the local player, with a 0.1 margin. With a radius of 5, the
        /// holder appears below 5 and hides above 5.1, and between the two it keeps its state, so
        /// standing at the edge does not toggle it every frame.
        /// </summary>
        private void ManageMediaWallActivity()
        {
            // Check if LocalPlayer is ready before using it
            if (LocalPlayer == null)
            {
                Debug.LogWarning("MW LocalPlayer is null in ManageMediaWallActivity");
                return;
            }

            float distance = Vector3.Distance(transform.position, LocalPlayer.transform.position);
            if (pageHolder.gameObject.activeSelf)
            {
                if (distance > activationRadius + 0.1f)
                {
                    Debug.Log($"MW Deactivating pageHolder - distance: {distance}, activationRadius: {activationRadius}");
                    pageHolder.gameObject.SetActive(false);
                }
            }
            else
            {
                if (distance < activationRadius)
                {
                    Debug.Log($"MW Activating pageHolder - distance: {distance}, activationRadius: {activationRadius}, contentPages.Count: {contentPages.Count}");
                    pageHolder.gameObject.SetActive(true);
                }
            }
        }

        private int changeActivePageBy = 0;
        /// <summary>
        /// Only the state-authority client writes page changes. Without authority, the step waits
        /// in changeActivePageBy and StateAuthorityChanged applies it once authority arrives. A
        /// second click before then overwrites the step rather than adding to it.
        /// </summary>
        private void NextPage()
        {
            changeActivePageBy = 1;
            if (Object.HasStateAuthority)
            {
                ManageLocalValueOf_ActivePage();
            }
            else
            {
                Object.RequestStateAuthority();
            }
        }

        /// <summary>
        /// Works like NextPage with a step of -1.
        /// </summary>
        private void PreviousPage()
        {
            changeActivePageBy = -1;
            if (Object.HasStateAuthority)
            {
                ManageLocalValueOf_ActivePage();
            }
            else
            {
                Object.RequestStateAuthority();
            }
        }

        /// <summary>
        /// Applies the pending step only when this client has gained authority. With no pending
        /// step, the page value is written back unchanged.
        /// </summary>
        public void StateAuthorityChanged()
        {
            if (Object.HasStateAuthority)
            {
                ManageLocalValueOf_ActivePage();
            }
        }

        /// <summary>
        /// Wraps in both directions. Example with 3 pages: page 0 with a step of -1 gives -1, which
        /// becomes 2; page 2 with +1 gives 3, and 3 % 3 = 0. The step is cleared before the write
        /// so it is used only once. With no pages nothing changes, and the pending step is kept.
        /// </summary>
        private void ManageLocalValueOf_ActivePage()
        {
            if (contentPages.Count == 0) return;

            int nextActivePage = ActivePage;
            nextActivePage += changeActivePageBy;
            changeActivePageBy = 0;
            
            if (nextActivePage < 0)
            {
                nextActivePage = contentPages.Count - 1;
            }
            else if (nextActivePage >= contentPages.Count)
            {
                nextActivePage %= contentPages.Count;
            }
            
            ActivePage = nextActivePage;
        }

        /// <summary>
        /// Networked so that all clients share it. Each change runs UpdatePageSelection to show the
        /// chosen page.
        /// </summary>
        [Networked(OnChanged = nameof(UpdatePageSelection))]
        private int ActivePage { get; set; } = 0;

        /// <summary>
        /// Preserve keeps this static callback from being stripped, because only the attribute
        /// refers to it, by name.
        /// </summary>
        [UnityEngine.Scripting.Preserve]
        private static void UpdatePageSelection(Changed<MediaWallController> changed)
        {
            changed.Behaviour.UpdatePageSelection(changed.Behaviour.ActivePage);
        }

        /// <summary>
        /// Shows only the chosen page and colours its dot, reading points by the same index as the
        /// pages.
        /// </summary>
        private void UpdatePageSelection(int activePage)
        {
            ActivePage = activePage;

            for (int i = 0; i < contentPages.Count; i++)
            {
                contentPages[i].SetActive(i == ActivePage);
                points[i].color = (i == ActivePage ? Color.white : Color.grey);
            }

            // Update link button visibility for the current page
            UpdateLinkButtonVisibility();
        }

        /// <summary>
        /// Shows the link button only for a workspace wall whose mediaWallURLs has a non-empty
        /// entry at ActivePage. In that case it points the UILinkButton, searched including
        /// inactive children, at that URL. In every other case the button is hidden.
        /// </summary>
        private void UpdateLinkButtonVisibility()
        {
            if (linkButton == null) return;

            bool shouldShowButton = false;

            // Only check mediaWallURLs if this is a spawned media wall (has workspaceObject with mediaWallURLs)
            if (IsWorkspaceMediaWall && workspaceObject != null && workspaceObject.mediaWallURLs != null)
            {
                // Check if current page has a valid URL (not null or empty)
                if (ActivePage >= 0 && ActivePage < workspaceObject.mediaWallURLs.Length)
                {
                    string currentPageUrl = workspaceObject.mediaWallURLs[ActivePage];
                    shouldShowButton = !string.IsNullOrEmpty(currentPageUrl);

                    // Update the URL in the UILinkButton if we have one
                    if (shouldShowButton)
                    {
                        var uiLinkButton = linkButton.GetComponentInChildren<UILinkButton>(true);
                        uiLinkButton.url = currentPageUrl;
                    }
                }
            }
            linkButton.SetActive(shouldShowButton);
        }
    }
}
