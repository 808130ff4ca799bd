/*
 * Turns a kinematic object around one local axis while a controller holds it, keeping the
 * accumulated angle in totalTurnedAngle. Each grabbed frame, GrabBehaviour measures how far the
 * controller has swung around the axis relative to a grab point stored in the object's local
 * space. It applies that step, optionally clamped by signed limits, a blocked part of the range,
 * or a lock at the upper limit. ManageStates recomputes the limit and threshold flags after every
 * change and raises UnityEvents on transitions. On release, a spring coroutine may carry the
 * object to one limit. SetupRotationValues must run, from Start or an earlier call, before the
 * limit poses and SetTotalturnangle have a start rotation to work from.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.PlayerLoop;

namespace Pritatec
{
    /// <summary>
    /// The rotation is written straight to the transform; the rigidbody is only set kinematic in
    /// Reset.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class Rotatable : BaseGrabbable
    {
        #region Range

        /// <summary>
        /// When false the angle is unbounded, no threshold or limit events fire, and no spring
        /// starts.
        /// </summary>
        [SerializeField]
        [Tooltip("Does rotation have limits?")]
        [Space]
        protected bool useLimits = false;

        [Header("Simple Rotateable Settings")]
        [SerializeField]
        [Tooltip("Local Axis around which the object is rotated.")]
        protected Vector3 localRotationAxis = Vector3.forward;

        /// <summary>
        /// Limits are signed angles compared directly with totalTurnedAngle, so a range in the
        /// negative direction needs a negative value here, e.g. -90 with upperLimit 90.
        /// </summary>
        [SerializeField]
        [Tooltip("Rotationary range in negative direction.")]
        protected float lowerLimit = 0;

        [SerializeField]
        [Tooltip("Rotationary range in positive direction.")]
        protected float upperLimit = 0;

        /// <summary>
        /// Set once the upper clamp is hit while grabbed; isLocked then stays true until Unlock.
        /// </summary>
        [SerializeField]
        [Tooltip("Shall rotation be locked when upperLimit is reached?")]
        protected bool lockOnUpperLimit = false;

        /// <summary>
        /// While true, grabbing no longer turns the object and releasing starts no spring.
        /// </summary>
        protected bool isLocked = false;

        /// <summary>
        /// Public property to access lowerLimit
        /// </summary>
        public float LowerLimit { get => lowerLimit; }

        /// <summary>
        /// Public property to access upperLimit
        /// </summary>
        public float UpperLimit { get => upperLimit; }

        /// <summary>
        /// Limit poses built by SetupRotationValues from localRotOnStart; the clamp and the springs
        /// snap to them so small per-frame steps leave no drift at the ends.
        /// </summary>
        protected Quaternion localLowerLimitRot = Quaternion.identity;
        protected Quaternion localUpperLimitRot = Quaternion.identity;
        protected Quaternion localRotOnStart = Quaternion.identity;

        #endregion

        #region Spring

        [Header("Spring")]
        [Tooltip("Shall object be pulled back to certain positions when released from grab? Only works if limits are enabled!")]
        public bool useSpring = false;

        [Tooltip("Spring force which pulls the object back to start position. Acceleration in degrees per square second.")]
        [SerializeField]
        protected float springForce = 10;

        /// <summary>
        /// Both thresholds are fractions of the full range |upper - lower|, measured inward from
        /// their limit; ManageStates leaves a flag untouched while its threshold is 0.
        /// </summary>
        [Range(0f, 1f)]
        [Tooltip("Threshold when spring direction is being changed. Representation in per centage of lowerLimit reached. \nLeave at 0 to ignore.")]
        [SerializeField]
        protected float springDirectionThresholdToLowerLimit = 0.5f;

        [Range(0f, 1f)]
        [Tooltip("Threshold when spring direction is being changed. Representation in per centage of upperLimit reached. \nLeave at 0 to ignore.")]
        [SerializeField]
        protected float springDirectionThresholdToUpperLimit = 0.5f;

        /// <summary>
        /// Controller position at grab time in local space, so the reference vector it gives turns
        /// together with the object.
        /// </summary>
        protected Vector3 localGrabPosition = Vector3.zero;
        protected float initialAngleOffset = 0;
        /// <summary>
        /// Degrees turned from the start pose, which counts as 0.
        /// </summary>
        protected float totalTurnedAngle;

        protected bool isUpperLimitReached;
        protected bool isLowerLimitReached;

        protected bool isBelowUpperThreshold;
        protected bool isAboveLowerThreshold;

        /// <summary>
        /// Updated by ManageStates when a limit is reached; starts true, as if the object came from
        /// the lower side.
        /// </summary>
        protected bool lastPositionWasLower = true;
        /// <summary>
        /// Set by BlockUpperArea and BlockLowerArea; SetToLimit clears the side it moves to.
        /// </summary>
        protected bool isUpperAreaBlocked;
        protected bool isLowerAreaBlocked;

        /// <summary>
        /// Public property to access totalTurnedAngle
        /// </summary>
        public float TotalTurnedAngle { get => totalTurnedAngle; }
        /// <summary>
        /// Public property to access isUpperLimitReached
        /// </summary>
        public bool IsUpperLimitReached { get => isUpperLimitReached; }
        /// <summary>
        /// Public property to access isLowerLimitReached
        /// </summary>
        public bool IsLowerLimitReached { get => isLowerLimitReached; }
        /// <summary>
        /// Public property to access isBelowUpperThreshold
        /// </summary>
        public bool IsBelowUpperThreshold { get => isBelowUpperThreshold; }
        /// <summary>
        /// Public property to access isAboveLowerThreshold
        /// </summary>
        public bool IsAboveLowerThreshold { get => isAboveLowerThreshold; }

        protected bool areRotationValuesSetup;
        /// <summary>
        /// Running spring, or null; grabbing, SetToLimit and SetTotalturnangle stop it so two
        /// sources never turn the object at once.
        /// </summary>
        protected Coroutine springRoutine;

        #endregion

        #region Stop Rotation

        /// <summary>
        /// A grab step of the stopped sign is dropped whole; the spring coroutines ignore these
        /// flags.
        /// </summary>
        [Tooltip("Stop rotation in negative direction.")]
        public bool stopNegativeRotation = false;

        [Space]
        [SerializeField]
        [Tooltip("Stop rotation in positive direction.")]
        public bool stopPositiveRotation = false;

        #endregion

        #region Controller Visibility

        [SerializeField]
        [Tooltip("Don't hide controller on grab, overrider controller setting")]
        protected bool dontHideOnGrabOverride = false;

        #endregion

        #region Events

        /// <summary>
        /// OnTurnAngleChanged fires on every ManageStates call; the others need useLimits and fire
        /// only on a change of state.
        /// </summary>
        public UnityEvent OnTurnAngleChanged;
        public UnityEvent OnUpperThresholdReached;
        public UnityEvent OnLowerThresholdReached;
        public UnityEvent OnCentralAreaEntered;
        public UnityEvent OnUpperLimitReached;
        public UnityEvent OnLowerLimitReached;

        #endregion

        protected virtual void Start()
        {
            SetupRotationValues();
        }

        protected virtual void Reset()
        {
            // Rotation is driven by script, so the rigidbody is kinematic
            GetComponent<Rigidbody>().isKinematic = true;
        }

        /// <summary>
        /// Stops any spring so it cannot fight the hand, then records the reference point the later
        /// grab steps are measured from.
        /// </summary>
        public override void OnGrab(SYLERIX_Controller c)
        {
            IsGrabbed = true;

            //For spring behaviour 
            if (springRoutine != null)
            {
                StopCoroutine(springRoutine);
                springRoutine = null;
            }

            //For rotation behaviour
            localGrabPosition = transform.InverseTransformPoint(c.transform.position);
            // Both directions here come from the controller's current position, so the offset
            // starts at about zero and is subtracted from every later measurement.
            initialAngleOffset = CalculateAngleDifference(GetRotationNormal(false), GetVectorOnPlaneOfRotation(), c.transform.position - this.transform.position);

            if (dontHideOnGrabOverride)
            {
                // Keeps the controller visible while it holds this object.
                c.ToggleControllerVisibility(true);
            }

            base.OnGrab(c);
        }

        public override void GrabbedUpdate()
        {
            // When locked, the object stays put but the base grab update still runs.
            if (!isLocked)
                GrabBehaviour();

            base.GrabbedUpdate();
        }

        public override void OnRelease()
        {
            localGrabPosition = Vector3.zero;

            base.OnRelease();

            // Only an unlocked object springs back; with limits off, InitializeSpringBehaviour
            // does nothing.
            if (useSpring && !isLocked)
            {
                InitializeSpringBehaviour();
            }
        }

        /// <summary>
        /// Setup quaternions based on start orientation.
        /// </summary>
        public void SetupRotationValues()
        {
            // Runs once only, so a call before Start is not overwritten by Start with a rotated
            // pose.
            if (areRotationValuesSetup)
                return;

            localRotOnStart = transform.localRotation;
            // Multiplying on the right turns about the local axis in the object's own frame,
            // matching how SetTotalturnangle rebuilds a pose.
            localLowerLimitRot = localRotOnStart * Quaternion.AngleAxis(lowerLimit, GetRotationNormal(true));
            localUpperLimitRot = localRotOnStart * Quaternion.AngleAxis(upperLimit, GetRotationNormal(true));

            areRotationValuesSetup = true;

            // Sets the flags for the start angle of 0 and fires any matching events.
            ManageStates();
        }

        protected virtual void GrabBehaviour()
        {
            if (interactor == null)
                return;

            // The reference vector turns with the object, so this is only the swing not yet
            // applied: if the controller has moved 12° around the axis and the object already
            // turned 10°, rotAngle is 2.
            float rotAngle = CalculateAngleDifference(GetRotationNormal(false), GetVectorOnPlaneOfRotation(), interactor.transform.position - this.transform.position) - initialAngleOffset;

            // Zero steps are skipped too, so no state update or OnTurnAngleChanged happens on a
            // still frame.
            if (stopNegativeRotation && rotAngle < 0 || (rotAngle == 0 || stopPositiveRotation && rotAngle > 0))
                return;

            // Added before clamping; the branches below correct both this sum and the step so they
            // stay in agreement.
            totalTurnedAngle += rotAngle;

            if (useLimits)
            {
                // Example: upperLimit 90, threshold 0.5 gives a cap of 45; from 40 a step of 10
                // makes 50, so the step shrinks to 5 and the sum becomes 45.
                if (isUpperAreaBlocked)
                {
                    // The step is shortened by the overshoot, so the transform stops at the cap
                    // together with the accumulated angle.
                    if (totalTurnedAngle > upperLimit * springDirectionThresholdToUpperLimit)
                    {
                        rotAngle -= totalTurnedAngle - upperLimit * springDirectionThresholdToUpperLimit;
                        totalTurnedAngle = upperLimit * springDirectionThresholdToUpperLimit;
                    }
                }
                else if (isLowerAreaBlocked)
                {
                    if (totalTurnedAngle < lowerLimit * springDirectionThresholdToLowerLimit)
                    {
                        rotAngle -= totalTurnedAngle - lowerLimit * springDirectionThresholdToLowerLimit;
                        totalTurnedAngle = lowerLimit * springDirectionThresholdToLowerLimit;
                    }
                }

                // Past a limit the transform snaps to the stored limit pose instead of applying
                // the step, which keeps angle and pose equal.
                if (totalTurnedAngle < lowerLimit)
                {
                    totalTurnedAngle = lowerLimit;
                    transform.localRotation = localLowerLimitRot;
                }
                else if (totalTurnedAngle > upperLimit)
                {
                    totalTurnedAngle = upperLimit;
                    transform.localRotation = localUpperLimitRot;

                    if (lockOnUpperLimit)
                        isLocked = true;
                }
                else
                {
                    // The axis is given in world space because Space.World is used; the local axis
                    // is converted by GetRotationNormal.
                    transform.Rotate(GetRotationNormal(false), rotAngle, Space.World);
                }
            }
            else
            {
                transform.Rotate(GetRotationNormal(false), rotAngle, Space.World);
            }

            ManageStates();
        }

        /// <summary>
        /// Springs back to the limit it last came from, unless the object was moved past the
        /// threshold on the way to the other one. Range 0..90, both thresholds 0.5, last at lower:
        /// at 50 isAboveLowerThreshold holds, so it goes up; at 30 only isBelowUpperThreshold
        /// holds, so it returns down.
        /// </summary>
        protected virtual void InitializeSpringBehaviour()
        {
            if (useLimits)
            {
                if (isBelowUpperThreshold && !lastPositionWasLower)
                {
                    springRoutine = StartCoroutine(RotateTowardsLowerLimit());
                }
                else if (isAboveLowerThreshold && lastPositionWasLower)
                {
                    springRoutine = StartCoroutine(RotateTowardsUpperLimit());
                }
                else if (isBelowUpperThreshold && lastPositionWasLower)
                {
                    springRoutine = StartCoroutine(RotateTowardsLowerLimit());
                }
                else if (isAboveLowerThreshold && !lastPositionWasLower)
                {
                    springRoutine = StartCoroutine(RotateTowardsUpperLimit());
                }
            }
        }

        /// <summary>
        /// Runs until the angle reaches lowerLimit; if it is already there, it only snaps the pose
        /// and clears springRoutine.
        /// </summary>
        protected IEnumerator RotateTowardsLowerLimit()
        {
            float angleToTravel = 0;
            float time = 0;

            while (totalTurnedAngle > lowerLimit)
            {
                time += Time.deltaTime;

                //Accelerate based on spring force. Intend: in the end, spring goes back to origin
                angleToTravel = (springForce * time) * -1;
                totalTurnedAngle += angleToTravel;

                //Clamp if the rotation has travelled too far.
                if (totalTurnedAngle < lowerLimit)
                {
                    // Shortens the last step so the rotation lands exactly on the limit: the
                    // result equals lowerLimit minus the angle before this frame.
                    angleToTravel = (lowerLimit - totalTurnedAngle) + angleToTravel;
                    totalTurnedAngle = lowerLimit;
                }

                transform.Rotate(GetRotationNormal(false), angleToTravel, Space.World);

                ManageStates();

                yield return null;
            }

            // Removes any float drift left by the summed steps.
            transform.localRotation = localLowerLimitRot;

            springRoutine = null;
        }

        /// <summary>
        /// Mirror of RotateTowardsLowerLimit, turning in the positive direction towards upperLimit.
        /// </summary>
        protected IEnumerator RotateTowardsUpperLimit()
        {
            float angleToTravel = 0;
            float time = 0;

            while (totalTurnedAngle < upperLimit)
            {
                time += Time.deltaTime;

                //Accelerate based on spring force. Intend: in the end, spring goes back to origin
                angleToTravel = springForce * time;
                totalTurnedAngle += angleToTravel;

                //Clamp if the rotation has travelled too far.
                if (totalTurnedAngle > upperLimit)
                {
                    angleToTravel = (upperLimit - totalTurnedAngle) + angleToTravel;
                    totalTurnedAngle = upperLimit;
                }

                transform.Rotate(GetRotationNormal(false), angleToTravel, Space.World);

                ManageStates();

                yield return null;
            }

            transform.localRotation = localUpperLimitRot;

            springRoutine = null;
        }

        /// <summary>
        /// At this point, numbers relevant for the state calculation have changed and need to be reevaluated.
        /// </summary>
        protected void ManageStates()
        {
            // Previous flags are kept so each event fires only on the change into a state, not on
            // every frame spent in it.
            if (useLimits)
            {
                bool wasBelowUpperThreshold = isBelowUpperThreshold;
                bool wasAboveLowerThreshold = isAboveLowerThreshold;
                bool wasUpperLimitReached = isUpperLimitReached;
                bool wasLowerLimitReached = isLowerLimitReached;

                // Range 0..90 with threshold 0.5 gives above-lower past 45 and below-upper under
                // 45, so exactly one holds except at 45 itself.
                if (springDirectionThresholdToLowerLimit > 0)
                    isAboveLowerThreshold = totalTurnedAngle > lowerLimit + (Mathf.Abs(UpperLimit - lowerLimit) * springDirectionThresholdToLowerLimit);

                isLowerLimitReached = totalTurnedAngle <= lowerLimit;

                if (springDirectionThresholdToUpperLimit > 0)
                    isBelowUpperThreshold = totalTurnedAngle < upperLimit - (Mathf.Abs(UpperLimit - lowerLimit) * springDirectionThresholdToUpperLimit);

                isUpperLimitReached = totalTurnedAngle >= upperLimit;

                // OnUpperThresholdReached fires when the angle drops below the upper threshold;
                // the lower-threshold event is skipped on a call where this one fires.
                if (isBelowUpperThreshold && wasBelowUpperThreshold != isBelowUpperThreshold)
                {
                    OnUpperThresholdReached?.Invoke();
                }
                else if (isAboveLowerThreshold && wasAboveLowerThreshold != isAboveLowerThreshold)
                {
                    OnLowerThresholdReached?.Invoke();
                }

                // Reaching a limit also records which side the object last came from, which
                // InitializeSpringBehaviour uses.
                if (isUpperLimitReached && wasUpperLimitReached != isUpperLimitReached)
                {
                    OnUpperLimitReached?.Invoke();
                    lastPositionWasLower = false;
                }
                else if (isLowerLimitReached && wasLowerLimitReached != isLowerLimitReached)
                {
                    OnLowerLimitReached?.Invoke();
                    lastPositionWasLower = true;
                }
                else if (!isBelowUpperThreshold && !isAboveLowerThreshold)
                {
                    if (wasBelowUpperThreshold != isBelowUpperThreshold || wasAboveLowerThreshold != isAboveLowerThreshold)
                    {
                        OnCentralAreaEntered?.Invoke();
                    }
                }
            }

            OnTurnAngleChanged?.Invoke();
        }

        protected Vector3 GetRotationNormal(bool inLocalSpace)
        {
            if (inLocalSpace)
                return localRotationAxis;
            else
                return transform.TransformDirection(localRotationAxis);
        }

        /// <summary>
        /// World-space vector from the pivot to the stored grab point, flattened onto the plane of
        /// rotation.
        /// </summary>
        protected Vector3 GetVectorOnPlaneOfRotation()
        {
            return Vector3.ProjectOnPlane(transform.TransformPoint(localGrabPosition) - transform.position, GetRotationNormal(false));
        }

        /// <summary>
        /// Calculates the difference in angle between two vectors.
        /// </summary>
        protected float CalculateAngleDifference(Vector3 rotationNormal, Vector3 vectorOnPlaneOfRotation, Vector3 worldDirection)
        {
            // SignedAngle returns a value in -180..180, positive for a right-handed turn around
            // the normal; both inputs are projected first so tilt along the axis does not count.
            Vector3 directionOnPlaneOfRotation = Vector3.ProjectOnPlane(worldDirection, rotationNormal);
            return Vector3.SignedAngle(vectorOnPlaneOfRotation.normalized, directionOnPlaneOfRotation.normalized, rotationNormal);
        }

        /// <summary>
        /// Sets the rotation nob to the upper or lower limit.
        /// </summary>
        /// <param name="setToUpperLimit"></param>
        public void SetToLimit(bool setToUpperLimit)
        {
            // A grabbed knob is released first so the hand does not pull it off the limit again.
            // With useSpring on, that release may start a spring, which is stopped below.
            if (IsGrabbed)
                OnRelease();

            if (springRoutine != null)
            {
                StopCoroutine(springRoutine);
                springRoutine = null;
            }

            if (setToUpperLimit)
            {
                isUpperAreaBlocked = false;

                // Already at the limit: nothing moves and no state update or event runs, though
                // the block on this side is still cleared.
                if (isUpperLimitReached)
                    return;

                totalTurnedAngle = upperLimit;
                transform.localRotation = localUpperLimitRot;
            }
            else
            {
                isLowerAreaBlocked = false;

                if (isLowerLimitReached)
                    return;

                totalTurnedAngle = lowerLimit;
                transform.localRotation = localLowerLimitRot;
            }

            ManageStates();
        }

        /// <summary>
        /// Force turn to a turnangle. If limits are on, boundries are kept.
        /// </summary>
        /// <param name="newTotalTurnedAngle"></param>
        public virtual void SetTotalturnangle(float newTotalTurnedAngle)
        {
            if (springRoutine != null)
            {
                StopCoroutine(springRoutine);
                springRoutine = null;
            }

            // Values outside the range are clamped, e.g. 120 with limits -90..90 becomes 90; the
            // blocked-area caps are not applied here.
            if (useLimits)
                totalTurnedAngle = Mathf.Clamp(newTotalTurnedAngle, LowerLimit, UpperLimit);
            else
                totalTurnedAngle = newTotalTurnedAngle;

            // Builds the pose from the start rotation rather than turning by a difference, so
            // earlier drift does not carry over.
            transform.localRotation = localRotOnStart * Quaternion.AngleAxis(totalTurnedAngle, localRotationAxis);

            ManageStates();
        }

        /// <summary>
        /// Blocks the upper area of the value range, which means that the nob
        /// is not able to be turned towards the upper limit.
        /// </summary>
        /// <param name="block">Block or Unblock this area.</param>
        /// <returns></returns>
        public bool BlockUpperArea(bool block)
        {
            // Blocking the upper area while sitting at the upper limit first moves the object to
            // the lower limit, only if the lower threshold is above 0.
            if (block && IsUpperLimitReached == block && springDirectionThresholdToLowerLimit > 0)
                SetToLimit(false);

            isUpperAreaBlocked = block;
            // The result is true on every path.
            return true;
        }

        /// <summary>
        /// Blocks the lower area of the value range, which means that the nob
        /// is not able to be turned towards the lower limit.
        /// </summary>
        /// <param name="block">Block or Unblock this area.</param>
        /// <returns></returns>
        public bool BlockLowerArea(bool block)
        {
            if (block && IsLowerLimitReached == block && springDirectionThresholdToUpperLimit > 0)
                SetToLimit(true);

            isLowerAreaBlocked = block;
            return true;
        }

        /// <summary>
        /// Lock the nob in current position.
        /// </summary>
        public void Lock()
        {
            isLocked = true;
        }

        /// <summary>
        /// Unlock the nob.
        /// </summary>
        /// <param name="resetTurnedAngle">Reset nob to neutral angle?</param>
        public void Unlock(bool resetTurnedAngle)
        {
            // Only the flag is cleared; a spring is not started when the angle is reset.
            isLocked = false;

            if (resetTurnedAngle)
                totalTurnedAngle = 0;
            else
            {
                if (useSpring)
                {
                    // Lets an object unlocked between the limits spring to one of them, using the
                    // current threshold flags.
                    InitializeSpringBehaviour();
                }
            }
        }
    }
}
