using Pritatec.Teleporter;
using UnityEngine;

namespace Spaces
{
    /// <summary>
    /// Moves the local player's active rig to a place in the room (a spawn point named by the
    /// room loader, a teleport map target).
    /// </summary>
    public static class TeleportController
    {
        /// <summary>
        /// A rig with a Teleporter (VR) is moved through it. Other rigs are turned to the target's
        /// heading and put with the point under their camera on the target; the desktop mouse look
        /// then starts from the new heading.
        /// </summary>
        public static void TeleportPlayerTo(Transform target)
        {
            SpacesPlayerRig rig = SpacesPlayerRig.Instance;

            Teleporter teleporter = rig.GetComponentInChildren<Teleporter>();
            if (teleporter != null)
            {
                teleporter.MoveToPos(target.position, target.forward);
                return;
            }

            // Turned first: the rotation turns about the camera, which moves the point under it.
            rig.Rotation = Quaternion.Euler(0f, target.eulerAngles.y, 0f);
            rig.PositionOnGround = target.position;

            Physics.SyncTransforms();

            SpacesDesktopPlayerController desktopController = rig.GetComponentInChildren<SpacesDesktopPlayerController>();
            if (desktopController != null)
            {
                desktopController.InitMouseLook();
            }
        }
    }
}
