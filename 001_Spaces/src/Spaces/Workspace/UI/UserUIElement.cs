using TMPro;
using UnityEngine;
using Melritec.Spaces.Platform;
using SpacesPlatformClient = Melritec.Spaces.Platform.SpacesPlatformClient;

namespace Spaces.Workspace.UI
{
    /// <summary>
    /// Row for one platform user in the workspace access page (member list or search suggestion).
    /// Its Button is wired by the window that creates it.
    /// </summary>
    public class UserUIElement : MonoBehaviour
    {
        private SpacesPlatformClient.AppUser userInfo;

        [SerializeField] private TMP_Text nameText;

        public SpacesPlatformClient.AppUser UserInfo => userInfo;

        /// <summary>
        /// Shows "name (unique name)", or the name alone when there is no unique name (as on the
        /// placeholder row for no results).
        /// </summary>
        public void SetUserInfo(SpacesPlatformClient.AppUser user)
        {
            userInfo = user;
            if (!string.IsNullOrEmpty(user.unique_username))
            {
                nameText.text = user.username + " (" + user.unique_username + ")";
            }
            else
            {
                nameText.text = user.username;
            }
        }
    }
}
