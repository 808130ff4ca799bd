/*
 * Keeps a UI list with one PlayerInfo entry per player, mapping each player to its instantiated
 * entry. Player joins and leaves, and enabling or disabling the component, all rerun one
 * reconciliation against SpacesPlayer.allPlayers. That pass adds missing entries and destroys
 * stale ones, rather than applying only the single change.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Spaces.Common;

public class SessionPlayerList : MonoBehaviour
{
    [SerializeField]
    private PlayerInfo playerInfoPrefab;
    [SerializeField]
    private Transform parent;

    private Dictionary<SpacesPlayer, PlayerInfo> playerInfoDict;

    void Awake()
    {
        playerInfoDict = new Dictionary<SpacesPlayer, PlayerInfo>();
        GlobalEvents.OnPlayerJoined += UpdatePlayerList;
        GlobalEvents.OnPlayerLeft += UpdatePlayerList;
    }

    void OnDestroy()
    {
        GlobalEvents.OnPlayerJoined -= UpdatePlayerList;
        GlobalEvents.OnPlayerLeft -= UpdatePlayerList;
    }

    public List<SpacesPlayer> GetPlayers()
    {
        return SpacesPlayer.allPlayers;
    }

    private void UpdatePlayerList(SpacesPlayer player = null)
    {
        // disable player info of pooled local player and add new local player info instead
        if (player != null && player.IsLocalPlayer)
        {
            foreach (var item in playerInfoDict.Values)
            {
                Destroy(item.gameObject);
            }
            playerInfoDict.Clear();
            AddPlayerToList(player);
        }

        // add this when this is active and there is no player info for localplayer
        if (SpacesPlayer.LocalPlayer != null && !playerInfoDict.ContainsKey(SpacesPlayer.LocalPlayer))
        {
            AddPlayerToList(SpacesPlayer.LocalPlayer);
        }

        var allPlayers = SpacesPlayer.allPlayers;
        if (allPlayers != null)
        {
            // add new entries for new players
            foreach (var p in allPlayers)
            {
                if(!playerInfoDict.ContainsKey(p))
                {
                    AddPlayerToList(p);
                }
            }

            // remove entries for players that left
            foreach (var p in playerInfoDict.Keys.ToArray())
            {
                if(!allPlayers.Contains(p))
                {
                    RemovePlayerFromList(p);
                }
            }
        }
    }

    public void OnEnable()
    {
        UpdatePlayerList();
    }

    public void OnDisable()
    {
        UpdatePlayerList();
    }

    private void RemovePlayerFromList(SpacesPlayer player)
    {
        // Callers pass only keys already in the dictionary; the indexer throws for a missing one.
        Destroy(playerInfoDict[player].gameObject);

        playerInfoDict?.Remove(player);
    }

    private void AddPlayerToList(SpacesPlayer player)
    {
        var info = Instantiate(playerInfoPrefab, parent);
        // Each entry binds to the player's SpacesAvatarSyncFusion component.
        info.ConnectToPlayer(player.GetComponent<Spaces.SpacesAvatarSyncFusion>());

        playerInfoDict?.Add(player, info);
    }
}
