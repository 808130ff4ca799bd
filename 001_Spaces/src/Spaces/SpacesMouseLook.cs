using System;
using UnityEngine;

namespace Spaces
{
    /// <summary>
    /// Mouse look maths of the desktop rig: the mouse's x movement turns the character about its
    /// up axis, its y movement tilts the camera, held between MinimumX and MaximumX degrees
    /// (negative is up, as Unity's x rotation).
    /// </summary>
    [Serializable]
    public class SpacesMouseLook
    {
        public float XSensitivity = 2f;
        public float YSensitivity = 2f;
        public float MinimumX = -90f;
        public float MaximumX = 90f;

        private Quaternion m_CharacterTargetRot;
        private float m_CameraPitch;

        /// <summary>
        /// Takes over the current turn of the character and tilt of the camera, e.g. after the
        /// player was placed somewhere else.
        /// </summary>
        public void Init(Transform character, Transform camera)
        {
            m_CharacterTargetRot = character.localRotation;
            float pitch = camera.localEulerAngles.x;
            // Euler angles come as 0..360; a tilt up of 10 degrees reads 350 and is -10 here.
            m_CameraPitch = pitch > 180f ? pitch - 360f : pitch;
        }

        /// <summary>
        /// Applies this frame's mouse movement to the character and the camera.
        /// </summary>
        public void LookRotation(Transform character, Transform camera)
        {
            float yaw = Input.GetAxis("Mouse X") * XSensitivity;
            float pitch = Input.GetAxis("Mouse Y") * YSensitivity;

            m_CharacterTargetRot *= Quaternion.Euler(0f, yaw, 0f);
            // Moving the mouse up looks up, which is a negative x rotation.
            m_CameraPitch = Mathf.Clamp(m_CameraPitch - pitch, MinimumX, MaximumX);

            character.localRotation = m_CharacterTargetRot;
            camera.localRotation = Quaternion.Euler(m_CameraPitch, 0f, 0f);
        }
    }
}
