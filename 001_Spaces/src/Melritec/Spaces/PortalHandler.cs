using UnityEngine;
using Spaces;
using Spaces.Common;
using Pritatec;
using System.Collections;

namespace Melritec.Spaces
{

    /// <summary>
    /// Added at runtime by PortalSpawner to each Portal. Public portals skip access checks. Others
    /// cache one result: true means enter, false means the denied sign, and null means the closed
    /// sign or not yet checked.
    /// </summary>
    public class PortalHandler : MonoBehaviour
    {
        public AudioClip warpSound;
        
        [Tooltip("GameObject to display when the user does not have access to the portal destination.")]
        [SerializeField] private GameObject accessDeniedIndicator;
        
        [Tooltip("GameObject to display when the portal is closed due to backend connection failure.")]
        [SerializeField] private GameObject portalClosedIndicator;
        
        private Portal portalInfo;
        private bool accessCheckInProgress;
        private bool? cachedAccessResult; // null = not checked or connection failed, true = access granted, false = access denied, but connection active
        
        private void Start()
        {
            portalInfo = GetComponent<Portal>();
            
            // Initialize indicators - hide both by default
            if (accessDeniedIndicator != null)
                accessDeniedIndicator.SetActive(false);
            if (portalClosedIndicator != null)
                portalClosedIndicator.SetActive(false);

            // Only pre-check access if the portal doesn't allow public access
            // This saves time while still providing visual feedback
            if (portalInfo != null && !portalInfo.allowPublicAccess)
            {
                StartCoroutine(CheckAccessOnStartup());
            }
        }
        
        private IEnumerator CheckAccessOnStartup()
        {
            yield return StartCoroutine(CheckUserAccessCoroutine());
        }

        private void OnTriggerEnter(Collider other)
        {
            if (!other.gameObject.CompareTag("Player")) return;
            
            EnterPortal();
        }

        /// <summary>
        /// Public method to trigger portal entry manually
        /// </summary>
        public void EnterPortal()
        {
            Debug.Log("Player entered portal: " + gameObject.name, this);
            
            if (portalInfo == null)
            {
                portalInfo = GetComponent<Portal>();
            }
            
            if (portalInfo == null)
            {
                Debug.LogError("PortalHandler: No Portal component found on PortalHandler!");
                return;
            }
            
            if (string.IsNullOrEmpty(portalInfo.workspaceIdentifier) && string.IsNullOrEmpty(portalInfo.contentIdentifier))
            {
                Debug.LogError("PortalHandler: No workspaceIdentifier or contentIdentifier found on Portal component!");
                return;
            }
            
            // Check if portal allows public access (skip permission check)
            if (portalInfo.allowPublicAccess)
            {
                ExecutePortalTransition();
                return;
            }
            
            // If access check is already in progress, don't start another one
            if (accessCheckInProgress)
            {
                Debug.Log("PortalHandler: Access check already in progress, ignoring entry.", this);
                return;
            }
            
            // Use cached result if available
            if (cachedAccessResult.HasValue)
            {
                if (cachedAccessResult.Value)
                {
                    ExecutePortalTransition();
                }
                else
                {
                    Debug.Log("PortalHandler: User does not have access to this portal destination.", this);
                }
            }
            else
            {
                // Perform access check
                StartCoroutine(CheckAccessAndEnterCoroutine());
            }
        }
        
        private IEnumerator CheckAccessAndEnterCoroutine()
        {   
            // Perform the access check
            yield return StartCoroutine(CheckUserAccessCoroutine());
            
            // Proceed only if access was granted
            if (cachedAccessResult.HasValue && cachedAccessResult.Value)
            {
                ExecutePortalTransition();
            }
        }
        
        private IEnumerator CheckUserAccessCoroutine()
        {
            accessCheckInProgress = true;
            
            // Ensure UserAccessCache exists
            if (UserAccessCache.Instance == null)
            {
                Debug.LogWarning("PortalHandler: UserAccessCache not found, creating one.", this);
                GameObject cacheObject = new GameObject("UserAccessCache");
                cacheObject.AddComponent<UserAccessCache>();
            }
            
            bool? accessResult = null;
            
            if (!string.IsNullOrEmpty(portalInfo.workspaceIdentifier))
            {
                // Check workspace access, waiting for the cache if needed
                if (!UserAccessCache.Instance.IsWorkspaceCacheReady)
                {
                    // Start fetch if not already in progress
                    if (!UserAccessCache.Instance.IsWorkspaceFetchInProgress)
                    {
                        UserAccessCache.Instance.FetchWorkspaceAccess();
                    }
                    
                    // Wait for cache with timeout
                    float timeout = 10f; // 10 second timeout
                    while (!UserAccessCache.Instance.IsWorkspaceCacheReady && UserAccessCache.Instance.IsWorkspaceFetchInProgress && timeout > 0)
                    {
                        timeout -= Time.deltaTime;
                        yield return null;
                    }
                }
                
                accessResult = UserAccessCache.Instance.HasWorkspaceAccess(portalInfo.workspaceIdentifier);
                
                // If fetch failed (indicated by LastWorkspaceFetchSucceeded being false), 
                // the portal should be closed due to backend connection failure
                if (accessResult == false && !UserAccessCache.Instance.LastWorkspaceFetchSucceeded)
                {
                    // Portal should be closed due to backend connection failure
                    accessResult = null; // null indicates portal should be closed
                }
            }
            else if (!string.IsNullOrEmpty(portalInfo.contentIdentifier))
            {
                // Check content access, waiting for the cache if needed
                if (!UserAccessCache.Instance.IsContentCacheReady)
                {
                    // Start fetch if not already in progress
                    if (!UserAccessCache.Instance.IsContentFetchInProgress)
                    {
                        UserAccessCache.Instance.FetchContentAccess();
                    }
                    
                    // Wait for cache with timeout
                    float timeout = 10f; // 10 second timeout
                    while (!UserAccessCache.Instance.IsContentCacheReady && UserAccessCache.Instance.IsContentFetchInProgress && timeout > 0)
                    {
                        timeout -= Time.deltaTime;
                        yield return null;
                    }
                }
                
                accessResult = UserAccessCache.Instance.HasContentAccess(portalInfo.contentIdentifier);
                
                // If fetch failed (indicated by LastContentFetchSucceeded being false), 
                // the portal should be closed due to backend connection failure
                if (accessResult == false && !UserAccessCache.Instance.LastContentFetchSucceeded)
                {
                    // Portal should be closed due to backend connection failure
                    accessResult = null; // null indicates portal should be closed
                }
            }
            else
            {
                // No workspace or content ID specified, deny access
                accessResult = false;
            }
            
            // Cleared only on this path. If the coroutine stops early, for example when the object
            // is disabled, entry stays blocked.
            accessCheckInProgress = false;
            cachedAccessResult = accessResult;
            
            // Update visual indicators based on access result
            UpdatePortalVisualState(accessResult);
        }
        
        private void UpdatePortalVisualState(bool? accessGranted)
        {
            if (!accessGranted.HasValue)
            {
                // Portal should be closed due to backend connection failure
                if (accessDeniedIndicator != null)
                    accessDeniedIndicator.SetActive(false);
                if (portalClosedIndicator != null)
                    portalClosedIndicator.SetActive(true);
                
                Debug.Log("PortalHandler: Portal closed due to backend connection failure.", this);
            }
            else if (!accessGranted.Value)
            {
                // Access denied - user doesn't have permission but connection is active
                if (accessDeniedIndicator != null)
                    accessDeniedIndicator.SetActive(true);
                if (portalClosedIndicator != null)
                    portalClosedIndicator.SetActive(false);
                
                Debug.Log("PortalHandler: Access denied to portal destination.", this);
            }
            else
            {
                // Access granted - portal is fully open
                if (accessDeniedIndicator != null)
                    accessDeniedIndicator.SetActive(false);
                if (portalClosedIndicator != null)
                    portalClosedIndicator.SetActive(false);
            }
        }
        
        private void ExecutePortalTransition()
        {
            RoomLoadingHelper.Instance.GetComponent<AudioSource>().PlayOneShot(warpSound);
            
            // Workspace takes priority: if both identifiers are set, the content identifier is
            // ignored.
            if (!string.IsNullOrEmpty(portalInfo.workspaceIdentifier))
            {
                RoomController.instance.EnterWorkspace(portalInfo.workspaceIdentifier, null, RoomController.instance.IsMultiUser);
            }
            else
            {
                RoomController.instance.EnterLocation(portalInfo.contentIdentifier, RoomController.instance.IsMultiUser, portalInfo.contentInstanceToken, portalInfo.useEventGrouping);
            }
        }
        
        /// <summary>
        /// Refreshes the access check (useful if user credentials change)
        /// </summary>
        public void RefreshAccessCheck()
        {
            // Clearing the cache first means an entry during the refresh runs its own check unless
            // this one is already in progress.
            cachedAccessResult = null;
            
            // Ensure portal info is loaded
            if (portalInfo == null)
            {
                portalInfo = GetComponent<Portal>();
            }
            
            // Only refresh if portal requires permission
            if (portalInfo != null && !portalInfo.allowPublicAccess)
            {
                StartCoroutine(CheckUserAccessCoroutine());
            }
            else
            {
                // Portal allows public access, hide all indicators
                if (accessDeniedIndicator != null)
                    accessDeniedIndicator.SetActive(false);
                if (portalClosedIndicator != null)
                    portalClosedIndicator.SetActive(false);
            }
        }
    }

}
