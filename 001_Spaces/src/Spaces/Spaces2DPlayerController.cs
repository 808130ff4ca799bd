using System;
using UnityEngine;

namespace Spaces
{
    /// <summary>
    /// Movement of the mobile rig root through its CharacterController. Input handlers write
    /// moveInput (stick or keys), the sprint and crouch switches, the turn (Rotation, degrees about
    /// up) and the camera's tilt (CameraRotation.y, degrees, negative up); this walks, runs,
    /// crouches, jumps and falls accordingly.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class Spaces2DPlayerController : MonoBehaviour, ISpaces2DPlayerController
    {
        [SerializeField] private float _walkSpeed = 2f;
        [SerializeField] private float _runSpeed = 5f;
        [SerializeField] private float _crouchSpeed = 1f;
        // Well above 5, the vertical speed that RPM_Avatar2DAnimationController animates as a jump.
        [SerializeField] private float _jumpSpeed = 10f;
        [SerializeField] private float _gravityMultiplier = 2f;
        [SerializeField] private float _stickToGroundForce = 10f;
        [SerializeField] private float _crouchHeight = 1f;
        [SerializeField] private float _minPitch = -80f;
        [SerializeField] private float _maxPitch = 80f;

        [Tooltip("Tilted by CameraRotation; the camera sits below it.")]
        [SerializeField] private Transform _cameraPivot;

        public Vector2 moveInput;

        public event Action<ISpaces2DPlayerController> SprintChanged;

        private CharacterController _characterController;
        private float _standingHeight;
        private float _verticalSpeed;
        private bool _sprintInput;
        private Vector2 _cameraRotation;

        public bool SprintInput
        {
            get => _sprintInput;
            set
            {
                if (_sprintInput == value) return;
                _sprintInput = value;
                SprintChanged?.Invoke(this);
            }
        }

        public bool CrouchInput { get; set; }

        /// <summary>
        /// The rig's turn about the up axis, in degrees.
        /// </summary>
        public float Rotation
        {
            get => transform.eulerAngles.y;
            set => transform.rotation = Quaternion.Euler(0f, value, 0f);
        }

        /// <summary>
        /// The camera's turn (x) and tilt (y) in degrees relative to the rig; the tilt is held
        /// between the pitch limits.
        /// </summary>
        public Vector2 CameraRotation
        {
            get => _cameraRotation;
            set
            {
                _cameraRotation = new Vector2(value.x, Mathf.Clamp(value.y, _minPitch, _maxPitch));
                _cameraPivot.localRotation = Quaternion.Euler(_cameraRotation.y, _cameraRotation.x, 0f);
            }
        }

        public bool IsMoving => moveInput.sqrMagnitude > 0f;
        public bool IsSprinting => _sprintInput;
        public bool IsCrouching => CrouchInput;
        public Vector2 MotionInput => moveInput;

        private void Awake()
        {
            _characterController = GetComponent<CharacterController>();
            _standingHeight = _characterController.height;
        }

        /// <summary>
        /// Jumps when standing on the ground; in the air it does nothing.
        /// </summary>
        public void Jump()
        {
            if (_characterController.isGrounded)
            {
                _verticalSpeed = _jumpSpeed;
            }
        }

        private void Update()
        {
            Vector2 input = moveInput.sqrMagnitude > 1f ? moveInput.normalized : moveInput;
            float speed = CrouchInput ? _crouchSpeed : _sprintInput ? _runSpeed : _walkSpeed;
            _characterController.height = CrouchInput ? _crouchHeight : _standingHeight;

            Vector3 move = (transform.forward * input.y + transform.right * input.x) * speed;

            // A jump set this frame keeps its upward speed; otherwise the rig is pressed onto the
            // ground, so walking down a slope keeps contact.
            if (_characterController.isGrounded && _verticalSpeed <= 0f)
            {
                _verticalSpeed = -_stickToGroundForce;
            }
            else
            {
                _verticalSpeed += Physics.gravity.y * _gravityMultiplier * Time.deltaTime;
            }

            move.y = _verticalSpeed;
            _characterController.Move(move * Time.deltaTime);
        }
    }
}
