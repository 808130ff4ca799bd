/*
 * Keeps one bool for the switch position and sets the local rotation to the Awake rotation times a
 * tilt about local X: upAngle when up, downAngle when down. A hand- or finger-tagged collider
 * entering the trigger, or a mouse click, toggles the switch. FlipUp and FlipDown fire their event
 * even when the switch already has that position.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
    /// <summary>
    /// A two-way switch, flipped by a touching hand or finger or by a mouse click. It tilts about
    /// its local X axis between the up and down angles.
    /// </summary>
    public class FlipSwitch : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("Is the switch up at start?")]
        private bool isUp;

        [Tooltip("Tilt about the local X axis when up, in degrees.")]
        public float upAngle = -20f;
        [Tooltip("Tilt about the local X axis when down, in degrees.")]
        public float downAngle = 20f;

        public UnityEvent onFlipUp;
        public UnityEvent onFlipDown;

        private Quaternion restRotation;

        public bool IsUp => isUp;

        private void Awake()
        {
            // Captured before the first tilt, so tilts never stack. With a rest rotation of 0,
            // flipping up then down gives -20 then 20, not 0.
            restRotation = transform.localRotation;
            ApplyTilt();
        }

        public void FlipUp()
        {
            isUp = true;
            ApplyTilt();
            onFlipUp?.Invoke();
        }

        public void FlipDown()
        {
            isUp = false;
            ApplyTilt();
            onFlipDown?.Invoke();
        }

        private void Flip()
        {
            if (isUp)
            {
                FlipDown();
            }
            else
            {
                FlipUp();
            }
        }

        private void ApplyTilt()
        {
            transform.localRotation = restRotation * Quaternion.Euler(isUp ? upAngle : downAngle, 0f, 0f);
        }

        private void OnTriggerEnter(Collider other)
        {
            if (other.CompareTag(TagData.handTag) || other.CompareTag(TagData.indexFingerTag))
            {
                Flip();
            }
        }

        private void OnMouseDown()
        {
            Flip();
        }
    }
}
