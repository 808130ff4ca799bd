using System;
using System.Collections.Generic;
using Spaces.Common;
using UnityEngine;

/// <summary>
/// The area whose players take part in a quiz: a trigger that counts the players inside.
/// </summary>
public class QuizZone : MonoBehaviour
{
    public event Action OnPlayerEnter;
    public event Action OnPlayerExit;

    private readonly List<SpacesPlayer> playersInside = new List<SpacesPlayer>();

    /// <summary>
    /// Players who left the room drop out of the count.
    /// </summary>
    public int PlayerCount()
    {
        playersInside.RemoveAll(p => p == null);
        return playersInside.Count;
    }

    public bool IamInside()
    {
        return playersInside.Exists(p => p != null && p.IsLocalPlayer);
    }

    private void OnTriggerEnter(Collider other)
    {
        SpacesPlayer player = other.GetComponentInParent<SpacesPlayer>();
        if (player != null && !playersInside.Contains(player))
        {
            playersInside.Add(player);
            OnPlayerEnter?.Invoke();
        }
    }

    private void OnTriggerExit(Collider other)
    {
        SpacesPlayer player = other.GetComponentInParent<SpacesPlayer>();
        if (player != null && playersInside.Remove(player))
        {
            OnPlayerExit?.Invoke();
        }
    }
}
