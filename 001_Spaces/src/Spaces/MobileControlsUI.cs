/*
 * This links the on-screen mobile buttons to the Spaces2DPlayerController on a parent object. One
 * button toggles sprinting and the other makes the player jump. The walk-mode icon is updated from
 * the controller's SprintChanged event, not from the click. OnDisable removes exactly what
 * OnEnable adds, so re-enabling the component does not double the handlers.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Spaces
{
    public class MobileControlsUI : MonoBehaviour
    {
        [SerializeField] private Button _walkModeButton = null;
        [SerializeField] private Image _walkModeIcon = null;

        [SerializeField] private Sprite _walkSprite = null;
        [SerializeField] private Sprite _runSprite = null;

        [SerializeField] private Button _jumpButton = null;
        /// <summary>
        /// This is set in Awake, which runs before OnEnable. Both OnEnable and OnDisable use it
        /// without a null check.
        /// </summary>
        private Spaces2DPlayerController _controller;

        private void Awake()
        {
            _controller = GetComponentInParent<Spaces2DPlayerController>();
        }

        private void OnEnable()
        {
            _walkModeButton.onClick.AddListener(OnWalkModeClicked);
            _controller.SprintChanged += OnWalkModeChanged;

            _jumpButton.onClick.AddListener(OnJumpClicked);
        }

        private void OnDisable()
        {
            _walkModeButton.onClick.RemoveListener(OnWalkModeClicked);
            _controller.SprintChanged -= OnWalkModeChanged;

            _jumpButton.onClick.RemoveListener(OnJumpClicked);
        }

        private void OnWalkModeClicked()
        {
            // Each click flips sprinting on or off.
            _controller.SprintInput = !_controller.SprintInput;
            if (_controller.SprintInput)
            {
                // Turning sprint on clears crouch. Turning sprint off leaves crouch as it was.
                _controller.CrouchInput = false;
            }
        }

        private void OnWalkModeChanged(ISpaces2DPlayerController controller)
        {
            // The icon follows the cached controller's flag, not the event argument.
            if (_controller.SprintInput)
            {
                _walkModeIcon.sprite = _runSprite;
            }
            else
            {
                _walkModeIcon.sprite = _walkSprite;
            }
        }

        private void OnJumpClicked()
        {
            // The jump is passed straight to the controller, with no checks here.
            _controller.Jump();
        }
    }
}
