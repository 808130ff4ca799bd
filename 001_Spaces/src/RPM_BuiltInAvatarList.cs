using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The avatars that come with the app.
/// </summary>
[CreateAssetMenu(menuName = "Spaces/Built-in Avatar List")]
public class RPM_BuiltInAvatarList : ScriptableObject
{
    public List<BuiltInAvatar> BuiltInAvatars = new List<BuiltInAvatar>();
}
