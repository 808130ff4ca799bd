/*
 * Keeps the local player inside the level: every LateUpdate checks the rig's height and, at or
 * below the threshold, sends the player to a random PlayerSpawnLocation. SetPlayerToStartPosition
 * scans the scene for spawn locations on each call. With none, it puts the rig at the origin;
 * otherwise it moves the current rig through its Teleporter, or sets the rig's or the local
 * player's transform directly. The pose chosen is kept in LastPlayerSpawnPose, which the origin
 * fallback leaves unchanged.
 */
using System;
using UnityEngine;
using Spaces;
using Spaces.Common;
using Melritec;
using Pritatec.Teleporter;

namespace Spaces
{
    public class PlayerSpawner : MonoBehaviour
    {
        /// <summary>
        /// The check is "&lt;=", so a rig at exactly -100 is also moved back.
        /// </summary>
        [Tooltip("Move player back to start position when fallen below this height.")]
        [SerializeField] private float _respawnHeightThreshold = -100;

        [SerializeField]
        private Transform localPlayer;

        private PlayerSpawnLocation[] startPoses;

        private Pose lastPlayerSpawnPose;
        public Pose LastPlayerSpawnPose
        {
            get { return lastPlayerSpawnPose; }
        }

        void LateUpdate()
        {
            // CheckHeightLimit
            if (SpacesPlayerRig.Instance != null)
            {
                if (SpacesPlayerRig.Instance.transform.position.y <= _respawnHeightThreshold)
                {
                    Debug.LogWarning($"Player fell below respawn height threshold, moving back to start position.", this.gameObject);
                    SetPlayerToStartPosition();
                }

            }

        }

        public void SetPlayerToStartPosition()
        {
            // The scan runs on every call, so spawn locations that appear later are found;
            // GetRandomStartPose reads this array and depends on this call having filled it.
            startPoses = FindObjectsOfType<PlayerSpawnLocation>();

            if (startPoses == null || startPoses.Length == 0)
            {
                Debug.LogWarning("Could not find any PlayerSpawnLocations.");
                if (SpacesPlayerRig.Instance != null)
                {
                    SpacesPlayerRig.Instance.PositionOnGround = Vector3.zero;
                    SpacesPlayerRig.Instance.Rotation = Quaternion.identity;

                    // Pushes the new transform to the physics engine at once, so physics queries
                    // before the next simulation step see the moved rig.
                    Physics.SyncTransforms();

                    SpacesDesktopPlayerController setMouseLookController = SpacesPlayerRig.Instance.GetComponentInChildren<SpacesDesktopPlayerController>();
                    if (setMouseLookController != null)
                    {
                        setMouseLookController.InitMouseLook();
                    }
                }
                return;
            }

            // Before the first rig and while a rig change runs there is no current rig, so the
            // local player is moved as without a rig manager.
            if (SpacesRigManager.Instance != null && SpacesRigManager.Instance.CurrentRig != null)
            {
                var teleporter = SpacesRigManager.Instance.CurrentRig.GetComponentInChildren<Teleporter>();
                if (teleporter != null)
                {
                    var startPose = GetRandomStartPose();
                    // The teleporter takes a facing direction rather than a rotation: a pose
                    // turned 90 degrees about Y yields a direction along +X.
                    teleporter.MoveToPos(startPose.position, startPose.rotation * Vector3.forward);

                    lastPlayerSpawnPose = startPose;
                }
                else
                {
                    SetToStartPosition(SpacesRigManager.Instance.CurrentRig.transform);
                }
            }
            else
            {
                SetToStartPosition(localPlayer);
            }
        }

        private void SetToStartPosition(Transform trans)
        {
            if (trans == null)
            {
                return;
            }

            var randomStartPose = GetRandomStartPose();

            var controller = trans.GetComponent<CharacterController>();
            if (controller != null)
            {
                // The controller is switched off while its transform is written, so the new
                // position is not undone by the enabled controller.
                controller.enabled = false;
                controller.transform.position = randomStartPose.position;
                controller.transform.rotation = randomStartPose.rotation;
                controller.enabled = true;

                if (controller.GetComponent<SpacesDesktopPlayerController>() != null)
                {
                    // Mouse look is set up again after the rotation has changed.
                    controller.GetComponent<SpacesDesktopPlayerController>().InitMouseLook();
                }
            }
            else
            {
                trans.position = randomStartPose.position;
                trans.rotation = randomStartPose.rotation;
            }

            lastPlayerSpawnPose = randomStartPose;
        }

        private Pose GetRandomStartPose()
        {
            // Integer Random.Range excludes the upper bound, so with three locations the index is
            // 0, 1 or 2; callers reach here only after an empty array has returned early.
            return startPoses[UnityEngine.Random.Range(0, startPoses.Length)].GetStartPose();
        }

    }
}
