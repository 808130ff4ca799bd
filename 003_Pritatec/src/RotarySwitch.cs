using System;
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
    /// <summary>
    /// Rotary Switch.
    /// </summary>
    public class RotarySwitch : Rotatable
    {
        /// <summary>
        /// When the RotarySwitch turns to an angle of a step  ± the flipAngle, it will switch to that step.
        /// Therefore the flipAngle should always be smaller, than half of the smallest distance between two neigbouring steps.
        /// Very low values might lead to skipping a step, when turning the RotarySwitch fast. 
        /// </summary>
        [Header("Rotary Switch Settings")]
        [Tooltip("When the RotarySwitch turns to an angle of a step ± the flipAngle, it will switch to that step. " +
            "Therefore the flipAngle should always be smaller, than half of the smallest distance between two neigbouring steps. " +
            "Very low values might lead to skipping a step, when turning the RotarySwitch fast. ")]
        public float flipAngle = 15f;

        /// <summary>
        /// Set to true if you want the user to automatically release the RotarySwitch on every flip.
        /// </summary>
        [Tooltip("Set to true if you want the user to automatically release the RotarySwitch on every flip.")]
        [SerializeField]
        protected bool ungrabOnFlip = false;

        /// <summary>
        /// The steps the RotarySwitch can switch between.
        /// </summary>
        [SerializeField]
        [Tooltip("Set to 0 to use as a rotary control knob. You can use Roatateable.TotalTurnedAngle and/or Rotateable.OnTurnAngleChanged for that.")]
        protected Step[] steps = new Step[2] { new Step("On", 0.0f, new UnityEvent()) , new Step("Off", 30f, new UnityEvent())  };

        /// <summary>
        /// Sound that is played, when the RotarySwitch switches steps.
        /// </summary>
        [Tooltip("Can be left empty. Sound will be played on every flip.")]
        [SerializeField]
        protected AudioClip stepSwitchSound;

        /// <summary>
        /// The step the RotarySwitch will start off with.
        /// </summary>
        [SerializeField]
        [Tooltip("The step the RotarySwitch will start off with.")]
        protected int startStepId;
        protected Vector3 localGrabUp;
        protected Vector3 worldControlUp;
        protected Vector3 worldRotationAxis;
        protected float grabAngle;
        protected int currentStepId;

        /// <summary>
        /// Returns the array of Steps implemented in the RotarySwitch.
        /// </summary>
        public Step[] Steps => steps;
        public int CurrentStepId { get => currentStepId; set => currentStepId = value; }

        protected virtual void Awake()
        {
            base.Awake();
            // A spring return would fight the snapping to steps, so it is always turned off.
            useSpring = false;

            if (!useLimits)
            {
                for (int i = 0; i < steps.Length; i++)
                {
                    if (steps[i].angle < 0)
                    {
                        // Without limits, negative step angles are moved into 0..360 so they can
                        // match the wrapped angle; for example, -30 becomes 330.
                        steps[i].angle = 360f + steps[i].angle;
                    }
                }
            }

            if(audioSource == null)
            {
                TryGetComponent(out audioSource);
            }
        }

        protected virtual void Start()
        {
            base.Start();
            if (steps.Length > 0)
            {
                // Fires the start step's onFlip only if it differs from currentStepId, which
                // starts at 0.
                updateStep(startStepId);
                SetRotation(steps[startStepId].angle);
            }
        }

        public override void GrabbedUpdate()
        {
            base.GrabbedUpdate();
            if (interactor != null)
            {
                if (interactor is SYLERIX_XR_Controller)
                {
                    Vector3 currentControlUp = Vector3.ProjectOnPlane(interactor.transform.TransformDirection(localGrabUp), worldRotationAxis);
                    // The new angle is the angle at grab plus how far the hand's perpendicular
                    // reference has turned about the axis since the grab.
                    float newAngle = grabAngle + Vector3.SignedAngle(worldControlUp, currentControlUp, worldRotationAxis);
                    totalTurnedAngle = newAngle;
                }
                
                SetRotation(totalTurnedAngle);
                if (steps.Length > 0)
                {
                    checkAngleAndUpdate();
                }
                ManageStates();
            }
        }

        public override void OnGrab(SYLERIX_Controller c)
        {
            base.OnGrab(c);
            if (interactor is SYLERIX_XR_Controller)
            {
                worldRotationAxis = transform.TransformDirection(localRotationAxis);
                // Any vector perpendicular to the axis serves as a reference for measuring how far
                // the hand has twisted.
                worldControlUp = GetPerpendicularVector(worldRotationAxis);
                localGrabUp = interactor.transform.InverseTransformDirection(worldControlUp);
                grabAngle = totalTurnedAngle;
            }
        }

        public override void OnRelease()
        {
            base.OnRelease();
            // snap to a step intuitively and fast, after the user lets go of the RotarySwitch.
            if (steps.Length > 0)
            {
                // On release it snaps to the current step's angle without sound, because the step
                // and sound changed when the angle came within flipAngle.
                flip(CurrentStepId, false);
            }
        }

        public virtual void StepUp()
        {
            if (CurrentStepId < steps.Length - 1)
            {
                SetToStep(CurrentStepId + 1);
            }
        }

        public virtual void StepDown()
        {
            if (CurrentStepId > 0)
            {
                SetToStep(CurrentStepId - 1);
            }
        }
        
        public virtual void SetToStep(int stepId)
        {
            // Calls are ignored while the switch is held, so code cannot move it out of the user's
            // hand.
            if (interactor != null) return;
            if (stepId < 0 || stepId >= steps.Length) return; 
            updateStep(stepId);
            flip(stepId, true);
        }



        public override void SetTotalturnangle(float newTotalTurnedAngle)
        {
            SetRotation(newTotalTurnedAngle);
            checkAngleAndUpdate();
            ManageStates();
        }

        protected virtual void flip(int index, bool withSound)
        {
            SetRotation(steps[index].angle);
            if (withSound)
            {
                playAudio();
            }
        }

        protected virtual void SetRotation(float angle)
        {
            if (useLimits)
            {
                totalTurnedAngle = Mathf.Clamp(angle, LowerLimit, UpperLimit);
            }
            else
            {
                // Without limits, the angle is wrapped once into 0..360; for example, 370 becomes
                // 10 and -20 becomes 340.
                if (angle >= 360f)
                {
                    totalTurnedAngle = angle - 360f;
                }
                else if (angle <= 0)
                {
                    totalTurnedAngle = angle + 360f;
                }
                else
                {
                    totalTurnedAngle = angle;
                }
            }

            transform.localRotation = localRotOnStart * Quaternion.AngleAxis(totalTurnedAngle, localRotationAxis);
            ManageStates();
        }

        protected virtual void checkAngleAndUpdate()
        {
            for (int i = 0; i < steps.Length; i++)
            {
                // Only the first step within flipAngle changes the step, then the loop stops, so
                // one frame changes the step at most once. Without limits the distance is taken
                // across the wrap at 360, so 355 is 5 degrees from a step at 0.
                if (CurrentStepId != i && Mathf.Abs(useLimits ? totalTurnedAngle - steps[i].angle : Mathf.DeltaAngle(totalTurnedAngle, steps[i].angle)) <= flipAngle)
                {
                    updateStep(i);
                    playAudio();
                    if (ungrabOnFlip)
                    {
                        ReleaseFromInteractor();
                        break;
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }

        protected virtual void updateStep(int stepId)
        {
            if (CurrentStepId != stepId)
            {
                CurrentStepId = stepId;
                steps[stepId].onFlip?.Invoke();
            }
        }

        protected virtual void playAudio()
        {
            if (audioSource != null)
            {
                if (stepSwitchSound != null)
                {
                    audioSource.PlayOneShot(stepSwitchSound);
                }
            }
        }

        protected virtual Vector3 GetPerpendicularVector(Vector3 a)
        {
            // The cross product with up is zero when the axis is parallel to up (pointing up or
            // down), so forward is used in that case.
            return a.normalized != Vector3.up && a.normalized != Vector3.down ? Vector3.Cross(a, Vector3.up) : Vector3.Cross(a, Vector3.forward);
        }

        [Serializable]
        public struct Step
        {
            public string name;
            public float angle;
            public UnityEvent onFlip;

            public Step(string name, float angle, UnityEvent onFlip)
            {
                this.name = name;
                this.angle = angle;
                this.onFlip = onFlip;
            }
        }
    }
}
