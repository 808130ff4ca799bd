/*
 * Switches which MotionMode is active by deactivating the current mode, activating the new one and
 * then raising motionModeChanged.
 */
using System;
using UnityEngine;

namespace Spaces
{
    public class MotionController : MonoBehaviour
    {
        private MotionMode _currentMode;

        [Tooltip("Motion mode will be activated on start. Does nothing if not set.")]
        [SerializeField]
        private MotionMode _defaultMode;

        public event Action<MotionController, MotionMode> motionModeChanged;

        private void Start()
        {
            if (_defaultMode != null)
            {
                SetMotionMode(_defaultMode);
            }
        }

        public void SetMotionMode(MotionMode mode)
        {
            var previousMode = _currentMode;
            if (_currentMode != null)
            {
                _currentMode.IsActive = false;
            }

            _currentMode = mode;
            if (_currentMode != null)
            {
                _currentMode.IsActive = true;
            }

            // Subscribers receive the replaced mode, which is null on the first switch; passing
            // null only deactivates.
            motionModeChanged?.Invoke(this, previousMode);
        }
    }
}
