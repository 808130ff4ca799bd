using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds information about the allowed Avatars.
/// </summary>
[CreateAssetMenu(fileName = "AvatarList", menuName = "Spaces/AvatarList", order = 1)]
public class AvatarList : ScriptableObject
{
    /// <summary>
    /// Matching is by entity name. The list index is the ID that is returned.
    /// </summary>
    public List<AvatarEntity> avatars;

    /// <summary>
    /// Returns the avatar ID matching the name. If no match is found, returns -1.
    /// </summary>
    public int GetAvatarEntityIdByName(string name) {
        for (int i = 0; i < avatars.Count; i++) {
            if (avatars[i].name == name) {
                return i;
            }
        }

        // Also returned when the list is empty.
        return -1;
    }
    [System.Serializable]
    public struct AvatarEntity {
        public string name;
        public Sprite portrait;
    }
}
