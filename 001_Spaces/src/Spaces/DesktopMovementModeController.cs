using Spaces.Common;
using UnityEngine;

namespace Spaces
{
    /// <summary>
    /// Switches the desktop rig between walking and flying, and locks its movement or mouse look
    /// (while typing, in dialogs, by room content). Room content can force flight or forbid it.
    /// The local avatar shows the flight look while flying.
    /// </summary>
    public class DesktopMovementModeController : MonoBehaviour
    {
        public enum MovementMode
        {
            Walk,
            Flight
        }

        [SerializeField] private SpacesDesktopPlayerController _playerController;

        private MovementMode _currentMode = MovementMode.Walk;
        private bool _forcedFlightMode;
        private bool _forcedNoFlightMode;

        public MovementMode CurrentMode => _currentMode;

        /// <summary>
        /// While set, the player flies and cannot switch to walking.
        /// </summary>
        public bool ForcedFlightMode
        {
            get => _forcedFlightMode;
            set
            {
                _forcedFlightMode = value;
                if (value && _currentMode != MovementMode.Flight)
                {
                    SetMovementMode(MovementMode.Flight);
                }
            }
        }

        /// <summary>
        /// While set, the player walks and cannot switch to flying.
        /// </summary>
        public bool ForcedNoFlightMode
        {
            get => _forcedNoFlightMode;
            set
            {
                _forcedNoFlightMode = value;
                if (value && _currentMode != MovementMode.Walk)
                {
                    SetMovementMode(MovementMode.Walk);
                }
            }
        }

        public void EnableMovement(bool enable)
        {
            _playerController.movementEnabled = enable;
        }

        public void EnableMouseLook(bool enable)
        {
            _playerController.mouseLookEnabled = enable;
        }

        /// <summary>
        /// Walk to flight and back, unless room content forces the current mode.
        /// </summary>
        public void ToggleMovementMode()
        {
            if (_currentMode == MovementMode.Flight)
            {
                if (!_forcedFlightMode)
                {
                    SetMovementMode(MovementMode.Walk);
                }
            }
            else if (!_forcedNoFlightMode)
            {
                SetMovementMode(MovementMode.Flight);
            }
        }

        private void SetMovementMode(MovementMode mode)
        {
            _currentMode = mode;
            _playerController.isFlying = mode == MovementMode.Flight;

            // The local avatar switches to the floating head and tells the other players.
            SpacesPlayer.LocalPlayer.GetComponentInChildren<RPM_Avatar2DAnimationController>().SwitchFlightMode(mode == MovementMode.Flight);
        }
    }
}
