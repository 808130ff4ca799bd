using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Caches which workspaces and content items the current user can access.
    /// Populated once when SpawnableAPP or Hub UI is opened, avoiding repeated API calls
    /// when multiple location items or workspace URIs are interacted with.
    /// </summary>
    public class UserAccessCache : MonoBehaviour
    {
        // ── Singleton ────────────────────────────────────────────────────────
        public static UserAccessCache Instance { get; private set; }

        /// <summary>
        /// Keeps exactly one cache across scene loads; a second copy destroys its whole GameObject,
        /// so nothing else should share that object.
        /// </summary>
        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }

        // ── Workspace access cache ────────────────────────────────────────────
        private HashSet<string> accessibleWorkspaceIdentifiers = new HashSet<string>();
        private bool workspaceCacheValid = false;
        private bool workspaceFetchInProgress = false;
        /// <summary>
        /// Starts true so a cache that was never fetched does not read as failed; only an error
        /// callback sets it false.
        /// </summary>
        private bool lastWorkspaceFetchSucceeded = true; // optimistic until proven otherwise

        // ── Content access cache ──────────────────────────────────────────────
        private HashSet<string> accessibleContentIdentifiers = new HashSet<string>();
        private bool contentCacheValid = false;
        private bool contentFetchInProgress = false;
        private bool lastContentFetchSucceeded = true; // optimistic until proven otherwise

        // ── Events ────────────────────────────────────────────────────────────
        public event System.Action OnWorkspaceCacheUpdated;
        public event System.Action OnContentCacheUpdated;

        // ── Public query properties ───────────────────────────────────────────

        /// <summary>
        /// Returns true if the current user can access the workspace with the given identifier.
        /// Returns null if the cache hasn't been populated yet.
        /// </summary>
        public bool? HasWorkspaceAccess(string workspaceIdentifier)
        {
            // Null means "not known yet", which is different from false; a failed first fetch also
            // leaves this null, so callers must read LastWorkspaceFetchSucceeded to tell waiting
            // from failure.
            if (!workspaceCacheValid)
                return null; // caller should check LastWorkspaceFetchSucceeded too
            return accessibleWorkspaceIdentifiers.Contains(workspaceIdentifier);
        }

        /// <summary>
        /// Returns true if the current user can access the content with the given assetBundleName/identifier.
        /// Returns null if the cache hasn't been populated yet.
        /// </summary>
        public bool? HasContentAccess(string contentIdentifier)
        {
            if (!contentCacheValid)
                return null; // caller should check LastContentFetchSucceeded too
            return accessibleContentIdentifiers.Contains(contentIdentifier);
        }

        /// <summary>
        /// Exposes whether the workspace cache has been populated.
        /// </summary>
        public bool IsWorkspaceCacheReady => workspaceCacheValid;

        /// <summary>
        /// Exposes whether the content cache has been populated.
        /// </summary>
        public bool IsContentCacheReady => contentCacheValid;

        /// <summary>
        /// Returns true if a workspace fetch is currently in progress.
        /// </summary>
        public bool IsWorkspaceFetchInProgress => workspaceFetchInProgress;

        /// <summary>
        /// Returns true if a content fetch is currently in progress.
        /// </summary>
        public bool IsContentFetchInProgress => contentFetchInProgress;

        /// <summary>
        /// Returns true if the last workspace fetch completed successfully (network or static).
        /// Returns false if the last fetch failed, indicating the cache may not reflect server state.
        /// </summary>
        public bool LastWorkspaceFetchSucceeded => lastWorkspaceFetchSucceeded;

        /// <summary>
        /// Returns true if the last content fetch completed successfully.
        /// </summary>
        public bool LastContentFetchSucceeded => lastContentFetchSucceeded;

        // ── Fetch methods ─────────────────────────────────────────────────────

        /// <summary>
        /// Fetches the full workspace list (own + shared) once and caches results.
        /// Call this when SpawnableAPP or Hub UI is opened.
        /// </summary>
        public void FetchWorkspaceAccess()
        {
            // A second call while one is running is dropped, not queued, so it will not see a
            // fresh result of its own; listen to OnWorkspaceCacheUpdated instead.
            if (workspaceFetchInProgress)
                return;

            // The set is cleared and marked invalid before the request, so queries return null for
            // the whole fetch rather than stale data.
            workspaceFetchInProgress = true;
            lastWorkspaceFetchSucceeded = true;
            accessibleWorkspaceIdentifiers.Clear();
            workspaceCacheValid = false;

            // First fetch own workspaces
            Melritec.Spaces.Platform.SpacesPlatformClient.instance.GetWorkspaceList(
                (msg) =>
                {
                    // Own and shared lists are fetched one after the other and merged into the
                    // same set when the second call returns, so a cache invalidated in between
                    // does not lose the own ones; the cache only becomes valid then.
                    // Now fetch shared workspaces
                    FetchSharedWorkspaces(msg.workspaces);
                },
                (error) =>
                {
                    // On failure of the first call the cache stays invalid, yet the event still
                    // fires so listeners can stop waiting.
                    Debug.LogError($"UserAccessCache: Failed to fetch workspace list: {error}");
                    lastWorkspaceFetchSucceeded = false;
                    workspaceFetchInProgress = false;
                    OnWorkspaceCacheUpdated?.Invoke();
                },
                false
            );
        }

        /// <summary>
        /// Passes true as the last argument where the first fetch passed false; the set is the
        /// union of both results, duplicates collapsing in the HashSet.
        /// </summary>
        private void FetchSharedWorkspaces(Melritec.Spaces.Platform.SpacesPlatformClient.Workspace[] ownWorkspaces)
        {
            Melritec.Spaces.Platform.SpacesPlatformClient.instance.GetWorkspaceList(
                (msg) =>
                {
                    AddWorkspacesToCache(ownWorkspaces);
                    AddWorkspacesToCache(msg.workspaces);
                    workspaceCacheValid = true;
                    workspaceFetchInProgress = false;
                    Debug.Log($"UserAccessCache: Workspace cache updated with {accessibleWorkspaceIdentifiers.Count} accessible workspaces.");
                    OnWorkspaceCacheUpdated?.Invoke();
                },
                (error) =>
                {
                    // A shared-list failure leaves the cache valid, holding only the user's own
                    // workspaces, and LastWorkspaceFetchSucceeded false.
                    Debug.LogError($"UserAccessCache: Failed to fetch shared workspace list: {error}");
                    // Still mark cache as valid with whatever we have
                    AddWorkspacesToCache(ownWorkspaces);
                    lastWorkspaceFetchSucceeded = false;
                    workspaceCacheValid = true;
                    workspaceFetchInProgress = false;
                    OnWorkspaceCacheUpdated?.Invoke();
                },
                true
            );
        }

        private void AddWorkspacesToCache(Melritec.Spaces.Platform.SpacesPlatformClient.Workspace[] workspaces)
        {
            // A null array or entries with an empty identifier are skipped, so an empty server
            // reply yields a valid but empty cache.
            if (workspaces == null) return;
            foreach (var workspace in workspaces)
            {
                if (!string.IsNullOrEmpty(workspace.identifier))
                {
                    accessibleWorkspaceIdentifiers.Add(workspace.identifier);
                }
            }
        }

        // ── Content fetch ─────────────────────────────────────────────────────

        /// <summary>
        /// Fetches the full content list once and caches assetBundleName/identifier→accessible.
        /// Call this when SpawnableAPP or Hub UI is opened.
        /// </summary>
        public void FetchContentAccess()
        {
            if (contentFetchInProgress)
                return;

            contentFetchInProgress = true;
            lastContentFetchSucceeded = true;
            accessibleContentIdentifiers.Clear();
            contentCacheValid = false;

            Melritec.Spaces.Platform.SpacesPlatformClient.instance.GetContent(
                (msg) =>
                {
                    // The content cache is filled by one call, so it becomes valid as soon as that
                    // call succeeds.
                    AddContentToCache(msg.content);
                    contentCacheValid = true;
                    contentFetchInProgress = false;
                    Debug.Log($"UserAccessCache: Content cache updated with {accessibleContentIdentifiers.Count} accessible content items.");
                    OnContentCacheUpdated?.Invoke();
                },
                (error) =>
                {
                    Debug.LogError($"UserAccessCache: Failed to fetch content list: {error}");
                    lastContentFetchSucceeded = false;
                    contentFetchInProgress = false;
                    OnContentCacheUpdated?.Invoke();
                }
            );
        }

        /// <summary>
        /// Both the asset bundle name and the location name of each item go into one set, so
        /// HasContentAccess matches either kind of key.
        /// </summary>
        private void AddContentToCache(Melritec.Spaces.Platform.SpacesPlatformClient.Content[] contents)
        {
            if (contents == null) return;
            foreach (var content in contents)
            {
                if (!string.IsNullOrEmpty(content.assetBundleName))
                {
                    accessibleContentIdentifiers.Add(content.assetBundleName);
                }
                if (!string.IsNullOrEmpty(content.locationName))
                {
                    accessibleContentIdentifiers.Add(content.locationName);
                }
            }
        }

        // ── Cache management ──────────────────────────────────────────────────

        /// <summary>
        /// Invalidates both workspace and content caches.
        /// Call this when underlying data changes on the server.
        /// </summary>
        public void InvalidateCache()
        {
            // Does not reset the in-progress flags; a fetch still running will finish and mark the
            // cache valid again with what it collected.
            workspaceCacheValid = false;
            contentCacheValid = false;
            accessibleWorkspaceIdentifiers.Clear();
            accessibleContentIdentifiers.Clear();
            lastWorkspaceFetchSucceeded = true;
            lastContentFetchSucceeded = true;
            Debug.Log("UserAccessCache: Cache invalidated.");
        }

        /// <summary>
        /// Refreshes both workspace and content caches.
        /// </summary>
        public void RefreshCache()
        {
            // If a fetch is already in progress, the Fetch calls below return at once and the
            // cleared cache is only refilled by that earlier request.
            InvalidateCache();
            FetchWorkspaceAccess();
            FetchContentAccess();
        }
    }
}
