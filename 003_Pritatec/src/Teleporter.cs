using UnityEngine;

namespace Pritatec.Teleporter
{
    /// <summary>
    /// Moves the rig it sits in: teleport, snap turn and back step can each be switched off.
    /// </summary>
    public class Teleporter : MonoBehaviour
    {
        public bool teleportEnabled = true;
        public bool snapTurnEnabled = true;
        public bool backStepEnabled = true;

        /// <summary>
        /// Places the rig at the position, turned to look along the forward direction.
        /// </summary>
        public void MoveToPos(Vector3 pos, Vector3 forward)
        {
            Transform rig = transform.root;
            Vector3 flatForward = Vector3.ProjectOnPlane(forward, Vector3.up);
            if (flatForward.sqrMagnitude > 0f)
            {
                rig.rotation = Quaternion.LookRotation(flatForward, Vector3.up);
            }
            rig.position = pos;
        }
    }
}
