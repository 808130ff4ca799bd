using UnityEngine;

namespace Spaces
{
    /// <summary>
    /// First-person movement of the desktop rig root: walks with the Horizontal/Vertical axes
    /// (WASD, arrows) through its CharacterController, sprints with Shift, crouches with Ctrl,
    /// jumps with Space and looks around with the mouse while the right button is held. In flight
    /// mode (DesktopMovementModeController) it flies along the view without gravity, Space up and
    /// Ctrl down.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class SpacesDesktopPlayerController : MonoBehaviour, ISpaces2DPlayerController
    {
        [SerializeField] private float m_WalkSpeed = 2f;
        [SerializeField] private float m_RunSpeed = 5f;
        [SerializeField] private float m_CrouchSpeed = 1f;
        [SerializeField] private float m_FlySpeed = 5f;
        // Well above 5, the vertical speed that RPM_Avatar2DAnimationController animates as a jump.
        [SerializeField] private float m_JumpSpeed = 10f;
        [SerializeField] private float m_GravityMultiplier = 2f;
        [SerializeField] private float m_StickToGroundForce = 10f;
        [SerializeField] private float m_CrouchHeight = 1f;

        [SerializeField] private KeyCode m_SprintKey = KeyCode.LeftShift;
        [SerializeField] private KeyCode m_CrouchKey = KeyCode.LeftControl;
        [SerializeField] private KeyCode m_JumpKey = KeyCode.Space;

        [Tooltip("Tilted by the mouse look; the camera sits below it.")]
        [SerializeField] private Transform m_CameraPivot;

        public SpacesMouseLook m_MouseLook = new SpacesMouseLook();

        public bool m_IsCrouching;

        // Switched by DesktopMovementModeController.
        internal bool movementEnabled = true;
        internal bool mouseLookEnabled = true;
        internal bool isFlying;

        private CharacterController m_CharacterController;
        private float m_StandingHeight;
        private float m_VerticalSpeed;
        private Vector2 m_Input;
        private bool m_IsSprinting;

        public bool IsMoving => m_Input.sqrMagnitude > 0f;
        public bool IsSprinting => m_IsSprinting;
        public bool IsCrouching => m_IsCrouching;
        public Vector2 MotionInput => m_Input;

        private void Awake()
        {
            m_CharacterController = GetComponent<CharacterController>();
            m_StandingHeight = m_CharacterController.height;
        }

        private void Start()
        {
            InitMouseLook();
        }

        /// <summary>
        /// Takes over the rig's current turn and tilt, so the next mouse movement starts from
        /// there (after a spawn or a teleport).
        /// </summary>
        public void InitMouseLook()
        {
            m_MouseLook.Init(transform, m_CameraPivot);
        }

        private void Update()
        {
            if (mouseLookEnabled && Input.GetMouseButton(1))
            {
                m_MouseLook.LookRotation(transform, m_CameraPivot);
            }

            m_Input = movementEnabled ? new Vector2(Input.GetAxis("Horizontal"), Input.GetAxis("Vertical")) : Vector2.zero;
            if (m_Input.sqrMagnitude > 1f)
            {
                m_Input = m_Input.normalized;
            }

            if (isFlying)
            {
                Fly();
            }
            else
            {
                Walk();
            }
        }

        private void Walk()
        {
            SetCrouching(movementEnabled && Input.GetKey(m_CrouchKey));
            m_IsSprinting = movementEnabled && !m_IsCrouching && Input.GetKey(m_SprintKey);

            float speed = m_IsCrouching ? m_CrouchSpeed : m_IsSprinting ? m_RunSpeed : m_WalkSpeed;
            Vector3 move = (transform.forward * m_Input.y + transform.right * m_Input.x) * speed;

            if (m_CharacterController.isGrounded)
            {
                // Pressed down onto the ground, so walking down a slope keeps contact.
                m_VerticalSpeed = -m_StickToGroundForce;
                if (movementEnabled && Input.GetKeyDown(m_JumpKey))
                {
                    m_VerticalSpeed = m_JumpSpeed;
                }
            }
            else
            {
                m_VerticalSpeed += Physics.gravity.y * m_GravityMultiplier * Time.deltaTime;
            }

            move.y = m_VerticalSpeed;
            m_CharacterController.Move(move * Time.deltaTime);
        }

        /// <summary>
        /// Writes the height only when crouching starts or ends, so the standing height keeps the
        /// HeightController's steps.
        /// </summary>
        private void SetCrouching(bool crouching)
        {
            if (crouching == m_IsCrouching) return;
            if (crouching) m_StandingHeight = m_CharacterController.height;
            m_CharacterController.height = crouching ? m_CrouchHeight : m_StandingHeight;
            m_IsCrouching = crouching;
        }

        private void Fly()
        {
            SetCrouching(false);
            m_IsSprinting = false;
            m_VerticalSpeed = 0f;

            // Forward follows the camera's tilt, so looking up and walking forward climbs.
            Vector3 move = m_CameraPivot.forward * m_Input.y + m_CameraPivot.right * m_Input.x;
            if (movementEnabled)
            {
                if (Input.GetKey(m_JumpKey))
                {
                    move += Vector3.up;
                }
                if (Input.GetKey(m_CrouchKey))
                {
                    move += Vector3.down;
                }
            }

            m_CharacterController.Move(move * m_FlySpeed * Time.deltaTime);
        }
    }
}
