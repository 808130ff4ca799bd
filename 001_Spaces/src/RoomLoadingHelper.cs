/*
 * Singleton that carries room-loading parameters such as workspace, asset bundle, network room,
 * spawn location and load mode. From Start on, its GameObject survives scene loads.
 */
using UnityEngine;

using static Melritec.Spaces.Platform.SpacesPlatformClient;

public class RoomLoadingHelper : Singleton<RoomLoadingHelper>
{
    public string workspaceIdentifierToLoad = "";
    public string assetBundleName = "";
    public string asset_bundle_identifier = "";
    public string networkRoomName = "";
    public string spawnLocation = "";
    public bool loadRoomOnStartup = false;
    public AssetBundleLoader.LoadMode assetBundleLoadMode;
    public bool isMultiUser = true;
    public string sessionSuffix = "";

    void Start()
    {
        DontDestroyOnLoad(gameObject);
    }
}
