using UnityEngine;

namespace Spaces
{
    /// <summary>
    /// What a non-VR rig's movement reports to the avatar's animation.
    /// </summary>
    public interface ISpaces2DPlayerController
    {
        bool IsMoving { get; }
        bool IsSprinting { get; }
        bool IsCrouching { get; }
        Vector2 MotionInput { get; }
    }
}
