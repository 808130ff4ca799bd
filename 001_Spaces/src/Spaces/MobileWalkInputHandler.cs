/*
 * Routes input to a Spaces2DPlayerController each frame. Movement comes from the virtual
 * thumbstick while it is pressed, otherwise from the keyboard axes. Looking comes from touchpad
 * drag, or from mouse movement while the right button is held.
 */
using Spaces.MobileControls;
using UnityEngine;

namespace Spaces
{
    public class MobileWalkInputHandler : MonoBehaviour
    {
        [SerializeField]
        private VirtualThumbstick _walkVirtualStick;

        [SerializeField]
        private VirtualTouchpad _viewPad;

        public Vector2 viewSensitivityTouch = new Vector2(0.25f, 0.25f);
        public Vector2 viewSensitivityMouse = new Vector2(2f, 2f);

        [SerializeField]
        private Spaces2DPlayerController _playerController;

        private Vector2 _previousViewValue = Vector2.zero;

        private void OnEnable()
        {
            _viewPad.pressed.AddListener(OnViewPadDown);
        }

        private void Update()
        {
            var keyboardMove = new Vector2(Input.GetAxis("Horizontal"), Input.GetAxis("Vertical"));

			// While the stick is pressed it replaces keyboard input entirely, so the two are never
			// summed.
			_playerController.moveInput = _walkVirtualStick.IsPressed ? _walkVirtualStick.Value : keyboardMove; 

            if (_viewPad.IsPressed)
            {
                // The delta is measured since the last frame; a pad value moving from (10,0) to
                // (14,0) adds 4 × 0.25 = 1 to Rotation.
                var delta = _viewPad.Value - _previousViewValue;
                _playerController.Rotation += delta.x * viewSensitivityTouch.x;
                _playerController.CameraRotation += new Vector2(0f, -delta.y * viewSensitivityTouch.y);
                _previousViewValue = _viewPad.Value;
            }
            else if (Input.GetMouseButton(1))
            {
                _playerController.Rotation += Input.GetAxis("Mouse X") * viewSensitivityMouse.x;
                _playerController.CameraRotation += new Vector2(0f,
                    -Input.GetAxis("Mouse Y") * viewSensitivityMouse.y);
            }
        }

        private void OnDisable()
        {
            // Clears held inputs so the player does not keep moving once this handler is off.
            _playerController.moveInput = Vector2.zero;
            _playerController.CrouchInput = false;
            _playerController.SprintInput = false;
            _viewPad.pressed.RemoveListener(OnViewPadDown);
        }

        private void OnViewPadDown(VirtualTouchpad arg0)
        {
            // The baseline is reset at press so the first delta is zero instead of a jump from
            // where the last drag ended.
            _previousViewValue = _viewPad.Value;
        }
    }
}
