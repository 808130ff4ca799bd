/*
 * Scene-wide singleton holding the local player's placeholder hand models and a hide-avatar-hands
 * flag. HideLocalPlayerHands deactivates whichever models are assigned, while the flag is only
 * stored here.
 */
using UnityEngine;

namespace Spaces
{
    public class LocalPlayerHandsController : Singleton<LocalPlayerHandsController>
    {
        public bool hideAvatarHands = false;
        [Tooltip("Will be disabled when the actual avatar is loaded.")] public GameObject localPlayerHandModelLeft;
        [Tooltip("Will be disabled when the actual avatar is loaded.")] public GameObject localPlayerHandModelRight;

        public void HideLocalPlayerHands()
        {
            // Unity's object check treats unassigned or destroyed models as false, so they are
            // skipped.
            if (localPlayerHandModelLeft)
                localPlayerHandModelLeft.SetActive(false);

            if (localPlayerHandModelRight)
                localPlayerHandModelRight.SetActive(false);
        }

        //Sets whether the avatar hands are hidden for the local player
        public void SetHideHandsForLocalPlayer(bool hide)
        {
            hideAvatarHands = hide;
        }
    }
}
