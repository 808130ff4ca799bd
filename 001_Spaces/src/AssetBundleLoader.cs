using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using Melritec.Spaces.Platform;
using Spaces.Common;

/// <summary>
/// Because Unity's built-in AssetBundle Manager loads files from StreamingAssets, this class will
/// try to fetch AssetBundles from a URL first, and will use locally cached versions until a new download is required.
/// </summary>
public class AssetBundleLoader : MonoBehaviour
{
    /// <summary>
    /// Platform folder used both in server URLs and under StreamingAssets.
    /// </summary>
    private static string PLATFORM = "Win64";

    /// <summary>
    /// Gets set when LoadingDone is called.
    /// </summary>
    public Action onLoadingDone;

    /// <summary>
    /// Bundle Loader waits for this URL. A singleton class that implements spaces platform must run before
    /// and set the URL.
    /// </summary>
    public string bundleBaseURL = "https://bundles.example/spaces/bundles/";

    /// <summary>
    /// Loaded AssetBundle by TryToLoadFromLocalThenURL. Check for null on failure!
    /// </summary>
    public AssetBundle loadedAssetBundle;

    /// <summary>
    /// True when TryToLoadFromLocalThenURL is finished
    /// </summary>
    public bool isDone;

    [Serializable]
    public enum LoadMode
    {
        /// <summary>
        /// DEPRECATED
        /// Loads bundle from a custom url, and caches it for later use. Expected to pass
        /// hash or file path together with url.
        /// </summary>
        OnlineClassic = 0,
        StreamingAssets = 1,
        OnlinePlatform = 4,
        BuiltIn = 5,
        /// <summary>
        /// Load a space bundle from SpacesPlatform. Requires SpacesGame as identifier which
        /// is an unique id on the platform
        /// </summary>
        OnlinePlatformSpace = 6,
        /// <summary>
        /// load the SpacesWorkspace bundle from Spaces Platform. Requires none to be passed as 
        /// indetifier
        /// </summary>
        Workspace = 7,
    }

    /// <summary>
    /// Written by GetVersionFromServer and read only after it completes.
    /// </summary>
    private Hash128 versionInServer;
    private bool thereIsNoVersionInServer;

    /// <summary>
    /// AssetBundle Download Size (probe by HTTP HEAD)
    /// </summary>
    private ulong downloadSize;

    /// <summary>
    /// URL of the matching AssetBundle in Spaces Server
    /// </summary>
    public string assetBundleURL;
    /// <summary>
    /// Polled by TrySpacesPlatform; both URL callbacks set it, so the wait ends on success or
    /// failure.
    /// </summary>
    public bool gotAssetBundleURL;


    /// <summary>
    /// Try loading asset bundle via the server, the in-memory cache or 
    /// the AssetBundle Stream at the end
    /// </summary>
    /// <param name="bundleName">AssetBundle Name or Project Name in Spaces Platform Server</param>
    /// <param name="assetBundleLoadMode">Where to load the AssetBundle from</param>
    /// <param name="progressUpdate">Callback function for download progress</param>
    public void LoadAssetBundle(string bundleName, Action<string> progressUpdate, LoadMode assetBundleLoadMode)
    {
        // Load state lives in shared fields, so run one load at a time on this component.
        StartCoroutine(LoadAssetBundleRoutine(bundleName, progressUpdate, assetBundleLoadMode));
    }

    /// <summary>
    /// Try loading asset bundle via the server, the in-memory cache or 
    /// the AssetBundle Stream at the end
    /// </summary>
    /// <param name="bundleName">AssetBundle Name or Project Name in Spaces Platform Server</param>
    /// <param name="assetBundleLoadMode">Where to load the AssetBundle from</param>
    /// <param name="progressUpdate">Callback function for download progress</param>
    IEnumerator LoadAssetBundleRoutine(string bundleName, Action<string> progressUpdate, LoadMode assetBundleLoadMode)
    {
        // isDone and onLoadingDone fire on failure too; callers must check loadedAssetBundle for
        // null.
        isDone = false;
        // BuiltIn and any unlisted value load nothing and end with the warning below.
        switch (assetBundleLoadMode)
        {
            case LoadMode.OnlineClassic:
                yield return TryOnlyOnlineLoad(bundleName, progressUpdate);
                break;
            case LoadMode.OnlinePlatformSpace:
            case LoadMode.Workspace:
            case LoadMode.OnlinePlatform:
                yield return TrySpacesPlatform(bundleName, progressUpdate, assetBundleLoadMode);
                break;
            case LoadMode.StreamingAssets:
                yield return TryOnlyStreamingAssetsLoad(bundleName, progressUpdate);
                break;
        }

        if (loadedAssetBundle == null)
        {
            Debug.LogWarning("Failed to load AssetBundle \"" + bundleName + "\"!");
        }

        isDone = true;

        onLoadingDone?.Invoke();
    }

    /// <summary>
    /// Extract Asset Bundle hash (CRC-equivalent) from the asset bundle.
    /// i.e. 
    ///    Hash: a4c43725da909da96d37033e086d1eaf
    /// </summary>
    /// <param name="manifestText"></param>
    /// <returns></returns>
    Hash128 GetHashFromManifest(string manifestText)
    {
        // Blank lines are dropped, so CRLF and LF manifests give the same indexes.
        char[] splitter = { '\r', '\n' };
        var manifestLines = manifestText.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
        // The hash must be on the sixth non-empty line as "Hash: <hex>"; fewer lines or no colon
        // throws.
        var hashLine = manifestLines[5];
        var hash = hashLine.Split(':')[1].Trim();
        return Hash128.Parse(hash);
    }

    /// <summary>
    /// Utility to convert bytes to megabytes, since it is a common metric for file sizes.
    /// </summary>
    /// <param name="size"></param>
    /// <returns></returns>
    string FormatByteToMB(ulong size)
    {
        if (size == 0)
        {
            return "0 MB";
        }
        // Uses 1024-based units, e.g. 5242880 bytes gives "5.00 MB"; the decimal separator follows
        // the current culture.
        return ((double)size / 1024 / 1024).ToString("F2") + " MB";
    }

    IEnumerator TryOnlyOnlineLoad(string bundleName, Action<string> progressUpdate)
    {
        yield return TryLoadFromServer(bundleName, progressUpdate);
    }



    /// <summary>
    /// Load AssetBundle from StreamingAssets
    /// </summary>
    /// <param name="bundleName">AssetBundle Name or Project Name in Spaces Platform Server(Not File Name)</param>
    /// <param name="progressUpdate">Callback function for loading progress</param>
    /// <returns></returns>
    IEnumerator TryOnlyStreamingAssetsLoad(string bundleName, Action<string> progressUpdate)
    {

        yield return TryLoadFromStreamingAssets(bundleName, progressUpdate);
    }


    IEnumerator TryLoadFromServer(string bundleName, Action<string> progressUpdate)
    { 
        Debug.Log("Trying to load AssetBundle From Server: " + bundleName);
        bool isCached = false;
        // Cleared first so every failure path leaves it null.
        loadedAssetBundle = null;



        // Offline, the version is the hash saved after the last successful online load.
        if (SpacesConfig.OfflineMode || Application.internetReachability == NetworkReachability.NotReachable)
        {
            if (PlayerPrefs.HasKey(bundleName + ".hash"))
            {
                versionInServer = Hash128.Parse(PlayerPrefs.GetString(bundleName + ".hash"));
                Debug.Log("OfflineMode, version from PlayerPrefs: " + versionInServer);
                isCached = Caching.IsVersionCached(bundleName, versionInServer);
                Debug.Log("isCached? " + isCached);
                if (isCached)
                {
                    progressUpdate?.Invoke("Fetch locally cached version.");
                }
            }
            if ((!PlayerPrefs.HasKey(bundleName + ".hash")) || (!isCached))
            {
                Debug.LogWarning("OffLineMode and AssetBundle not in Cache");
                progressUpdate?.Invoke("Not found in local cache!");
                yield break;
            }
        }
        else
        {
            Debug.Log("Loading manifest from server for bundle " + bundleName);
            progressUpdate?.Invoke("Check for new version on server.");

            // Sets versionInServer and thereIsNoVersionInServer.
            yield return GetVersionFromServer(bundleBaseURL + "/" + PLATFORM + "/" + bundleName + ".manifest");
            Debug.Log("Loading manifest from server for bundle " + bundleName + "... done.");

            // Clears the status text.
            progressUpdate?.Invoke("");

            // A failed manifest fetch ends without a request, leaving loadedAssetBundle null.
            if (thereIsNoVersionInServer)
            {
                Debug.Log("There is no version in server!");
                yield break;
            }

            Debug.Log("Version in Server: " + versionInServer);
            isCached = Caching.IsVersionCached(bundleName, versionInServer);
            Debug.Log("isCached? " + isCached);
            if (!isCached)
            {
                progressUpdate?.Invoke("Get download size from server.");
                // The size probe runs only when a download will happen; it feeds only the progress
                // text.
                yield return GetFileSize(bundleBaseURL + "/" + PLATFORM + "/" + bundleName); // Will Set downloadSize
            }
        }

        // The hash selects the cached version to use or store; a CRC of 0 skips the CRC check.
        var www = UnityWebRequestAssetBundle.GetAssetBundle(bundleBaseURL + "/" + PLATFORM + "/" + bundleName, versionInServer, 0);

        // Basic HTTP Auth header
        var upAndAuth = System.Convert.ToBase64String(System.Text.Encoding.GetEncoding("UTF-8").GetBytes("<username>:<password>"));
        www.SetRequestHeader("Authorization", "Basic " + upAndAuth);

        Debug.Log("Loading Asset Bundle " + bundleName);

        var loadingRequest = www.SendWebRequest();

        while (!loadingRequest.isDone)
        {

            // Two phases: bytes arriving over the network, then loading the bundle, which is all a
            // cached load shows.
            if (!isCached && !loadingRequest.webRequest.isDone)
            {
                // This will only track progress if the web requst is being streamed.
                progressUpdate?.Invoke(
                    "Package downloading " + loadingRequest.webRequest.downloadProgress.ToString("P0")
                    + "\n" + FormatByteToMB(loadingRequest.webRequest.downloadedBytes) + "/" + FormatByteToMB(downloadSize));
            }
            else
            {
                // Loading will now be folding all previous progress into 2 parts.
                progressUpdate?.Invoke("Package loading " + loadingRequest.progress.ToString("P0"));
            }

            yield return null;
        }


        Debug.Log("Done");

        if (www.isNetworkError || www.isHttpError)
        {
            Debug.Log(www.error);
        }
        else
        {
            loadedAssetBundle = DownloadHandlerAssetBundle.GetContent(www);
        }

        // The hash is saved only after an online load that produced a bundle, keyed as bundleName
        // + ".hash".
        if (!SpacesConfig.OfflineMode && loadedAssetBundle != null)
        {
            Debug.Log("Saving AssetBundleVersion in PlayerPrefs");
            PlayerPrefs.SetString(bundleName + ".hash", versionInServer.ToString());
            PlayerPrefs.Save();
        }
        www.Dispose();
    }

    IEnumerator TryLoadFromStreamingAssets(string bundleName, Action<string> progressUpdate)
    {
        Debug.Log("Trying to load AssetBundle From StreamingAssets: " + bundleName);

        // Resolves to StreamingAssets/Win64/bundleName; a missing file skips loading.
        var bundlePath = System.IO.Path.Combine(Application.streamingAssetsPath, PLATFORM, bundleName);

        Debug.Log("Path: " + bundlePath);
        if (System.IO.File.Exists(bundlePath))
        {
            var request = AssetBundle.LoadFromFileAsync(bundlePath);

            while (!request.isDone)
            {
                progressUpdate?.Invoke("Package loading " + request.progress.ToString("P0"));
                yield return null;
            }
            loadedAssetBundle = request.assetBundle;
        }
    }

    /// <summary>
    /// Callback from SpacesPlatformClient on success.
    /// </summary>
    public void SetAssetBundleURL(SpacesPlatformClient.ApiMessage message)
    {
        assetBundleURL = message.asset_bundle_url;
        gotAssetBundleURL = true;
    }
    /// <summary>
    /// A null URL tells TrySpacesPlatform that the lookup failed.
    /// </summary>
    public void SetAssetBundleURLOnFail(string message)
    {
        assetBundleURL = null;
        gotAssetBundleURL = true;
    }


    IEnumerator TrySpacesPlatform(string identifier, Action<string> progressUpdate, LoadMode assetBundleLoadMode)
    {
        Debug.Log("Loading AssetBundle hash for bundle " + identifier);

        loadedAssetBundle = null;
        progressUpdate?.Invoke("Check for new version on server.");
        string hash = null;
        bool failed = false;
        string errormsg = "";
        // On failure hash stays null, and the bundle is then fetched without cache versioning.
        yield return SpacesPlatformClient.instance.GetHashForAssetBundleRoutine(
            delegate (string result)
            {
                hash = result;
            },
            delegate (string msg)
            {
                failed = true;
                errormsg = msg;
            },
            identifier);

        if (failed)
            Debug.LogError("Failed to get Hash from platform server: " + errormsg);
        else
            Debug.Log("Version in Server: " + hash);



        bool isCached = false;
        CachedAssetBundle cab = new CachedAssetBundle();
        if (hash != null)
        {
            cab.name = identifier;
            cab.hash = Hash128.Parse(hash);
            // Cache lookup is by identifier and hash together.
            isCached = Caching.IsVersionCached(cab);
        }

        if (isCached)
        {
            Debug.Log("Version is in Cache - great!");
            // The cached copy is found by cab's name and hash, so no URL is needed.
            assetBundleURL = "";
        }
        else
        {
            // Reset before the request so the loop below waits for this call's callback.
            gotAssetBundleURL = false;

            if (assetBundleLoadMode == LoadMode.OnlinePlatformSpace)
                SpacesPlatformClient.instance.GetAssetBundleURLForSpace(SetAssetBundleURL, SetAssetBundleURLOnFail,
                    identifier);
            else
                SpacesPlatformClient.instance.GetAssetBundleURL(SetAssetBundleURL, SetAssetBundleURLOnFail,
                    identifier);
            while (!gotAssetBundleURL)
            {
                yield return null;
            }
            if (assetBundleURL == null)
            {
                Debug.LogWarning("AssetBundle " + identifier + " not found");
                yield break;
            }
            Debug.Log("Got assetBundleURL: " + assetBundleURL);
        }

        UnityWebRequest www;
        if (hash != null)
        {
            // Only with a hash is the download cached under identifier for later runs.
            www = UnityWebRequestAssetBundle.GetAssetBundle(assetBundleURL, cab, 0);
        }
        else
        {
            www = UnityWebRequestAssetBundle.GetAssetBundle(assetBundleURL);
        }
        SpacesPlatformClient.instance.AddAuthTokenToRequest(www);

        Debug.Log("Loading Asset Bundle " + identifier);

        var loadingRequest = www.SendWebRequest();

        // Reset per load; stays 0 until response headers arrive, shown meanwhile as "0 MB".
        downloadSize = 0;

        while (!loadingRequest.isDone)
        {
            if (downloadSize == 0)
            {
                // TryParse leaves 0 when the header is missing or not a number, so it is tried
                // again next frame.
                ulong.TryParse(loadingRequest.webRequest.GetResponseHeader("Content-Length"), out downloadSize);
            }
            if (!isCached && !loadingRequest.webRequest.isDone)
            {
                // This will only track progress if the web requst is being streamed.
                progressUpdate?.Invoke(
                    "Package downloading " + loadingRequest.webRequest.downloadProgress.ToString("P0")
                    + "\n" + FormatByteToMB(loadingRequest.webRequest.downloadedBytes) + "/" + FormatByteToMB(downloadSize));
            }
            else
            {
                // Loading will now be folding all previous progress into 2 parts.
                progressUpdate?.Invoke("Package loading " + loadingRequest.progress.ToString("P0"));
            }

            yield return null;
        }
        Debug.Log("Done. Downloaded " + loadingRequest.webRequest.downloadedBytes + " bytes");

        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.Log(www.error);
        }
        else
        {
            loadedAssetBundle = DownloadHandlerAssetBundle.GetContent(www);
        }
        www.Dispose();

    }


    IEnumerator GetVersionFromServer(string manifestURL)
    {
        Debug.Log("Get Version in server for " + manifestURL);
        var manifestRequest = UnityWebRequest.Get(manifestURL);

        // Basic HTTP Auth header
        var upAndAuth = System.Convert.ToBase64String(
            System.Text.Encoding.GetEncoding("UTF-8")
                .GetBytes("<username>:<password>")
            );
        manifestRequest.SetRequestHeader("Authorization", "Basic " + upAndAuth);

        // Asks any cache between here and the server for a fresh manifest, so the hash reflects
        // the current bundle.
        manifestRequest.SetRequestHeader("Cache-Control", "max-age=0, no-cache, no-store");
        manifestRequest.SetRequestHeader("Pragma", "no-cache");

        yield return manifestRequest.SendWebRequest();

        if (manifestRequest.isNetworkError || manifestRequest.isHttpError)
        {
            // 404 and other errors differ only in the log; both mark that no version exists.
            if (manifestRequest.responseCode == 404)
            {
                Debug.Log("No manifest found at " + manifestURL + ": " + manifestRequest.error);
            }
            else
            {
                Debug.Log("Error while getting manifest at " + manifestURL + ": " + manifestRequest.error);
            }
            // Reset so no stale hash from an earlier call is used.
            versionInServer = new Hash128();
            thereIsNoVersionInServer = true;
        }
        else
        {
            Debug.Log("Response: " + manifestRequest.responseCode);
            // Throws when the manifest does not have the expected layout.
            versionInServer = GetHashFromManifest(manifestRequest.downloadHandler.text);
            thereIsNoVersionInServer = false;
        }
    }

    IEnumerator GetFileSize(string url)
    {
        var uwr = UnityWebRequest.Head(url);

        // Basic HTTP Auth header
        var upAndAuth = System.Convert.ToBase64String(System.Text.Encoding.GetEncoding("UTF-8").GetBytes("<username>:<password>"));
        uwr.SetRequestHeader("Authorization", "Basic " + upAndAuth);

        uwr.SetRequestHeader("Cache-Control", "max-age=0, no-cache, no-store");
        uwr.SetRequestHeader("Pragma", "no-cache");

        yield return uwr.SendWebRequest();
        if (uwr.isNetworkError || uwr.isHttpError)
        {
            Debug.LogError("Error While Getting Length: " + uwr.error);
            // A size of 0 shows as "0 MB" in the progress text.
            downloadSize = 0;
        }
        else
        {
            // Get Content-Length
            var sizeInByte = uwr.GetResponseHeader("Content-Length");

            // A missing header gives null, which converts to 0; a non-numeric value throws.
            downloadSize = System.Convert.ToUInt64(sizeInByte);
        }
    }

    [ContextMenu("Clear AssetBundleCache")]
    public void ClearCache()
    {
        // The result is false when the cache could not be cleared.
        var result = Caching.ClearCache();
        Debug.Log("ClearCache, result: " + result);
    }
}
