/*
 * The left mouse button drives both trigger and grip, and every other button reads false. Velocity
 * comes from the transform's movement per frame. Each FixedUpdate, a forward ray up to maxDistance
 * passes its hit collider to OnTriggerStay before the base FixedUpdate runs.
 */
using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// The desktop hand: it touches what its forward ray hits within reach, and the left mouse
    /// button works as trigger and grip.
    /// </summary>
    public class SYLERIX_Mouse_Controller : SYLERIX_Controller
    {
        [Tooltip("How far the mouse ray reaches.")]
        public float maxDistance = 3f;

        private bool button, lastButton;
        private Vector3 velocity;
        private Vector3 lastPosition;

        public override Vector3 Velocity => velocity;
        public override Vector3 AngularVelocity => Vector3.zero;
        public override Vector2 GetAxis => Vector2.zero;
        public override bool isRight => true;
        public override bool isRift => false;

        public override bool TriggerDown => button && !lastButton;
        public override bool TriggerUp => !button && lastButton;
        public override bool TriggerPressed => button;
        public override float TriggerValue => button ? 1f : 0f;

        public override bool GripDown => TriggerDown;
        public override bool GripUp => TriggerUp;
        public override bool GripPressed => button;
        public override float GripValue => TriggerValue;

        public override bool TouchpadDown => false;
        public override bool TouchpadUp => false;
        public override bool TouchpadPressed => false;
        public override bool PrimaryButtonDown => false;
        public override bool PrimaryButtonUp => false;
        public override bool PrimaryButtonPressed => false;
        public override bool SecondaryButtonDown => false;
        public override bool SecondaryButtonUp => false;
        public override bool SecondaryButtonPressed => false;
        public override bool MenuButtonDown => false;
        public override bool MenuButtonUp => false;
        public override bool MenuButtonPressed => false;

        public override void Update()
        {
            // Saved before the new read so that Down and Up hold for one frame. A press gives
            // button true with lastButton false; on the next frame both are true.
            lastButton = button;
            button = Input.GetMouseButton(0);
            // A zero-time frame skips the division and keeps the last velocity.
            if (Time.deltaTime > 0f)
            {
                velocity = (transform.position - lastPosition) / Time.deltaTime;
            }
            lastPosition = transform.position;
            // Input is read before base.Update, so the base sees this frame's button.
            base.Update();
        }

        protected override void FixedUpdate()
        {
            // The ray hit counts as a contact, as a hand's trigger collider would report it.
            if (Physics.Raycast(transform.position, transform.forward, out RaycastHit hit, maxDistance, layerMask))
            {
                // Raycast reports only the nearest hit on layerMask, and it reports it on every
                // fixed step that the ray stays on that collider.
                OnTriggerStay(hit.collider);
            }
            base.FixedUpdate();
        }
    }
}
