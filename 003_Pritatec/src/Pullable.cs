using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Drives a rigidbody toward the hand with forces instead of moving it directly, so joints and
    /// limits stay in charge.
    /// </summary>
    public class Pullable : BaseGrabbable
    {
        /// <summary>
        /// applied force factor when pulling the lever (towards a target position)
        /// </summary>
        private float forceFactor = 500f;

        /// <summary>
        /// applied velocity factor when pulling the lever
        /// </summary>
        public float velocityFactor = 600f;

        public bool getsPulled;

        private Quaternion startRotation;
        private Quaternion controllerStartRotation;
        private Vector3 offset;
        private Vector3 localGrabPosition;
        private Vector3 lastWorldGrabPosition;
        private Vector3 lastControllerPosition;

        private float lastPulseAngle;
        private bool hapticEndPulseTriggered;

        public override void GrabbedFixedUpdate()
        {
            ApplyForceOnRigidbody(connectedRigidbody, interactor, localGrabPosition, forceFactor);
        }

        public void ApplyForceOnRigidbody(Rigidbody rbToApplyForceOn, SYLERIX_Controller interactor, Vector3 localGrabPosition, float forceFactor)
        {
            Vector3 grabPoint = rbToApplyForceOn.transform.TransformPoint(localGrabPosition);
            // A spring term pulls the grab point toward the controller, scaled by forceFactor.
            Vector3 force = (interactor.transform.position - grabPoint) * forceFactor;
            Vector3 worldMovement = grabPoint - lastWorldGrabPosition;
            Vector3 controllerMovement = interactor.transform.position - lastControllerPosition;
            // A damping term works against motion of the grab point that differs from the
            // controller's motion, so the body does not overshoot.
            force -= (worldMovement - controllerMovement) * velocityFactor;

            // In Acceleration mode the body's mass is ignored, so the same factors give the same
            // motion on light and heavy bodies.
            rbToApplyForceOn.AddForceAtPosition(force, grabPoint, ForceMode.Acceleration);

            lastWorldGrabPosition = grabPoint;
            lastControllerPosition = interactor.transform.position;
        }

        /// <summary>
        /// Event on grab by player
        /// </summary>
        public override void OnGrab(SYLERIX_Controller c)
        {
            base.OnGrab(c);
            getsPulled = true;
            startRotation = connectedRigidbody.transform.rotation;
            controllerStartRotation = interactor.transform.rotation;
            // The grab point is stored in the body's local space so that it moves with the body.
            localGrabPosition = connectedRigidbody.transform.InverseTransformPoint(interactor.transform.position);
            // The damping starts from the grab, not from where an earlier grab ended.
            lastWorldGrabPosition = lastControllerPosition = interactor.transform.position;
        }

        /// <summary>
        /// Event on release of player
        /// </summary>
        public override void OnRelease()
        {
            base.OnRelease();
            getsPulled = false;
        }

        /// <summary>
        /// triggers a short haptic pulse when the hinge reaches one of the target angles, and a weaker pulse each time it has moved further than pulseDist.
        /// </summary>
        public void HapticOnMove(HingeJoint j, SYLERIX_Controller c, float upperTarget, float lowerTarget, float pulseDist)
        {
            //Haptic feedback on movement
            if (j.angle != lastPulseAngle)
            {
                if (!hapticEndPulseTriggered)
                {
                    // The strong end pulse fires once per arrival at either target, within 0.05
                    // degrees.
                    if(Mathf.Abs(upperTarget - j.angle) < 0.05f || Mathf.Abs(lowerTarget - j.angle) < 0.05f)
                    {
                        if (c != null)
                        {
                            c.TriggerHapticPulse(2500, 0f);
                        }
                        lastPulseAngle = j.angle;
                        hapticEndPulseTriggered = true;
                        return;
                    }
                }

                if (Mathf.Abs(j.angle - lastPulseAngle) > pulseDist)
                {
                    // Moving more than pulseDist from the last pulse re-arms the end pulse, so
                    // returning to a target pulses again.
                    hapticEndPulseTriggered = false;
                    if (c != null)
                    {
                        c.TriggerHapticPulse(100, 0f);
                    }
                    lastPulseAngle = j.angle;
                }
            }
        }
    }
}
