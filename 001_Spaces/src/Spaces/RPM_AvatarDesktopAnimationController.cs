/*
 * Drives a networked Ready Player Me avatar on desktop. Once the avatar has loaded,
 * SetupDesktopAnimationControl picks a gendered animator controller, builds a right-arm IK chain
 * with copied rotation limits, attaches interaction visuals to the hand and applies the current
 * flight state. On the local player, Update works out walk, run, crouch, jump and fall flags from
 * the CharacterController and keyboard input each frame, writes them and the desktop IK target
 * pose into networked structs, and drives the local animator. Fusion change callbacks replay those
 * networked values on other peers as animator parameters, the IK target pose, a timed pointing or
 * grabbing weight ramp, the first- or third-person controller and the flight look. Flight mode
 * hides the body by scaling the armature to zero, keeps only the head with a swapped material, and
 * on the local player moves this object's parent to the main camera every frame.
 */
using System.Collections;
using Fusion;
using ReadyPlayerMe.Core;
using RootMotion.FinalIK;
using Pritatec;
using Spaces.Common;
using UnityEngine;
using UnityEngine.XR;

namespace Spaces
{
    /// <summary>
    /// Nearly everything here depends on SetupDesktopAnimationControl having run first. Before it
    /// runs, the animator, arm IK, bone and visuals fields are null, and the null checks in the
    /// callbacks and flight methods return early.
    /// </summary>
    public class RPM_AvatarDesktopAnimationController : NetworkBehaviour
    {
        /// <summary>
        /// Used to tell the local player's avatar apart from remote copies. It gates both the
        /// per-frame movement evaluation and the hookup of the desktop IK target events.
        /// </summary>
        [SerializeField] private SpacesAvatarSyncFusion spacesAvatarSyncFusion;
        /// <summary>
        /// The plain controllers are used in first-person view and right after setup. The _3P pair
        /// is used in third-person view. Gender picks within each pair.
        /// </summary>
        [SerializeField] private RuntimeAnimatorController animController_F;
        [SerializeField] private RuntimeAnimatorController animController_M;
        [SerializeField] private RuntimeAnimatorController animController_F_3P;
        [SerializeField] private RuntimeAnimatorController animController_M_3P;
        /// <summary>
        /// A reference rig, not a bone of the loaded avatar. Its rotation limit components, and
        /// those of its first child, grandchild and great-grandchild, are copied onto the avatar's
        /// shoulder, upper arm, forearm and hand.
        /// </summary>
        [SerializeField] private Transform rightShoulder;
        /// <summary>
        /// A template that is instantiated under the avatar's chest and handed to the hand target's
        /// HandTargetPositioner.
        /// </summary>
        [SerializeField] private SphereCollider ikProjectionSphere;
        /// <summary>
        /// The per-avatar copy of the template, sized by gender in SetupDesktopAnimationControl.
        /// </summary>
        private SphereCollider ikProjectionSphereInstance;
        [SerializeField] private GameObject interactionVisuals;
        private GameObject interactionVisualsInstance;
        /// <summary>
        /// Lazily filled by SetupParticles with the first ParticleSystem found under the
        /// interaction visuals instance, and cached from then on.
        /// </summary>
        private GameObject interactionParticles;

        private Animator animator;
        private ArmIK armIK;
        private Transform desktopIkTarget;
        private Transform handIkTarget;
        private Transform hand;
        private Coroutine switchTargetRoutine;
        private CharacterController localCharacterController;
        private OutfitGender gender;
        /// <summary>
        /// The armature, head and neck are found once at setup. Flight mode moves the head off the
        /// neck and back, so neck holds the head's original parent for the restore.
        /// </summary>
        private Transform armature;
        private Transform head;
        private Transform neck;
        private RPM_AvatarManager avatarManager;
        [SerializeField] private Material flightCamHeadMaterial;
        /// <summary>
        /// Holds the head renderer's material from before the flight material was applied, so
        /// DisableFlightVisuals can put it back. It stays null until flight has been switched on at
        /// least once.
        /// </summary>
        private Material defaultMaterial;
        private Renderer renderer;
        [SerializeField] private GameObject trail;

        /// <summary>
        /// One enforcer per arm bone. SetLimitEnforecment always sets all four to the same
        /// strength, so the shoulder's value stands for the whole arm when a ramp starts.
        /// </summary>
        private IKLimitEnforcer shoulderLimitEnforcer;
        private IKLimitEnforcer armLimitEnforcer;
        private IKLimitEnforcer foreArmLimitEnforcer;
        private IKLimitEnforcer handLimitEnforcer;
        private InteractionBeam beam;
        private SpacesDesktopPlayerController spacesDesktopPlayerController;
        /// <summary>
        /// Animator parameter names. HORIZONTAL and VERTICAL double as the names of the input axes
        /// read in MovementEvaluation.
        /// </summary>
        private const string ISIDLE = "IsIdle";
        private const string ISWALKING = "IsWalking";
        private const string ISCROUCHING = "IsCrouching";
        private const string ISRUNNING = "IsRunning";
        private const string ISJUMPING = "IsJumping";
        private const string ISFALLING = "IsFalling";
        private const string HORIZONTAL = "Horizontal";
        private const string VERTICAL = "Vertical";

        /// <summary>
        /// Set from SetAvatarMode. When it changes, SetAvatarModeProxies swaps the animator
        /// controller on the peer that receives the change.
        /// </summary>
        [Networked(OnChanged = nameof(SetAvatarModeProxies))][SerializeField] public NetworkBool isFirstPerson { get; set; }
        /// <summary>
        /// Written by SwitchFlightMode. When it changes, SwitchFlightModeProxies applies or removes
        /// the flight look. It is also read each frame to make the local player follow the camera.
        /// </summary>
        [Networked(OnChanged = nameof(SwitchFlightModeProxies))] [SerializeField] public NetworkBool isFlightMode { get; set; }
        /// <summary>
        /// Filled each frame by MovementEvaluation on the local player. ApplyMovementToAnimation
        /// copies it into the animator when it changes.
        /// </summary>
        [Networked(OnChanged = nameof(ApplyMovementToAnimation))][SerializeField] public ref PlayerAnimationNetworkStruct PlayerAnimationRef => ref MakeRef<PlayerAnimationNetworkStruct>();
        /// <summary>
        /// Written by ResetIKTarget, EnablePointIK and EnableGrabIK. ApplyIkToAvatar turns a change
        /// back into the matching weight ramp.
        /// </summary>
        [Networked(OnChanged = nameof(ApplyIkToAvatar))][SerializeField] public ref PlayerIkNetworkStruct PlayerIkRef => ref MakeRef<PlayerIkNetworkStruct>();
        /// <summary>
        /// Written in desktop mode from the local desktop IK target. UpdateIkVectors copies it onto
        /// this peer's IK target transform.
        /// </summary>
        [Networked(OnChanged = nameof(UpdateIkVectors))][SerializeField] public ref PlayerIkVectorsNetworkStruct PlayerIkVectorsRef => ref MakeRef<PlayerIkVectorsNetworkStruct>();

        /// <summary>
        /// Reads the shared PlayerViewChanger to decide the view. It then swaps the controller
        /// locally, publishes isFirstPerson so other peers follow, and hides the interaction
        /// particles in first person or shows them in third.
        /// </summary>
        public void SetAvatarMode()
        {
            if (PlayerViewChanger.Instance.IsFirstPersonView)
            {
                if(animator != null)
                    animator.runtimeAnimatorController = gender == OutfitGender.Masculine  ? animController_M : animController_F;
                isFirstPerson = true;
                SetupParticles();
                // SetupParticles can leave the field null when no ParticleSystem exists under the
                // visuals, or before setup, so the show or hide is skipped in that case.
                if(interactionParticles != null)
                interactionParticles.SetActive(false);
            }
            else
            {
                if(animator != null)
                animator.runtimeAnimatorController = gender == OutfitGender.Masculine ? animController_M_3P : animController_F_3P;
                isFirstPerson = false;
                SetupParticles();
                if(interactionParticles != null)
                interactionParticles.SetActive(true);
            }
        }

        /// <summary>
        /// Only the input-authority client touches the camera. When it is in third person, it is
        /// zoomed to distance 0 whichever way flight is being switched; turning off a flight that
        /// is off (as at avatar load) leaves it. isFlightMode and the visuals are updated on every
        /// caller.
        /// </summary>
        public void SwitchFlightMode(bool toFlight)
        {
            if (HasInputAuthority)
            {
                if (toFlight)
                {
                    if (!PlayerViewChanger.Instance.IsFirstPersonView)
                    {
                        PlayerViewChanger.Instance.ToggleCameraZoom();
                        PlayerViewChanger.Instance.UpdateAvatarVisuals(false);
                        PlayerViewChanger.Instance.SetTargetDistance(0);
                    }
                    
                }
                else
                {
                    if (isFlightMode && !PlayerViewChanger.Instance.IsFirstPersonView)
                    {
                        PlayerViewChanger.Instance.ToggleCameraZoom();
                        PlayerViewChanger.Instance.UpdateAvatarVisuals(false);
                        PlayerViewChanger.Instance.SetTargetDistance(0);
                    }
                }
            }

            isFlightMode = toFlight;

            if (toFlight)
            {
                EnableFlightVisuals();
            }
            else
            {
                DisableFlightVisuals();
            }
        }

        /// <summary>
        /// The search includes inactive children. This matters because the interaction visuals
        /// instance is deactivated right after it is created at setup.
        /// </summary>
        private void SetupParticles()
        {
            if (interactionParticles == null && interactionVisualsInstance != null)
            {
                var particle = interactionVisualsInstance.GetComponentInChildren<ParticleSystem>(true);
                if (particle != null)
                    interactionParticles = particle.gameObject;
            }
        }

        /// <summary>
        /// A Fusion OnChanged hook. It is static and reaches the component through
        /// changed.Behaviour. Before the avatar has loaded there is no animator, and it does
        /// nothing.
        /// </summary>
        protected static void SetAvatarModeProxies(Changed<RPM_AvatarDesktopAnimationController> changed)
        {
            var behaviour = changed.Behaviour;
            if (behaviour.animator == null)
                return;
            
            if (behaviour.isFirstPerson == true)
            {
                behaviour.animator.runtimeAnimatorController = behaviour.gender == OutfitGender.Masculine ? behaviour.animController_M : behaviour.animController_F;
            }
            else
            {
                behaviour.animator.runtimeAnimatorController = behaviour.gender == OutfitGender.Masculine ? behaviour.animController_M_3P : behaviour.animController_F_3P;
            }
            // Pushes the current networked movement flags into the controller that was just
            // assigned.
            ApplyMovementToAnimation(changed);
        }

        /// <summary>
        /// Mirrors a flight mode change coming from the network. Both visual methods return early
        /// if the avatar's armature has not been found yet.
        /// </summary>
        protected static void SwitchFlightModeProxies(Changed<RPM_AvatarDesktopAnimationController> changed)
        {
            var behaviour = changed.Behaviour;
            if (behaviour.isFlightMode == true)
                behaviour.EnableFlightVisuals();
            else
                behaviour.DisableFlightVisuals();
        }

        public void Update()
        {
            MovementEvaluation();
        }

        /// <summary>
        /// Hides the body by scaling the armature to zero and keeps the head visible by lifting it
        /// out to the armature's parent. The parent is then raised 1.5 units and tilted 20 degrees
        /// about X. The pointing visuals move from the hand to the head.
        /// </summary>
        public void EnableFlightVisuals()
        {
            if (armature == null)
                return;

            // This must run before the swap. Otherwise defaultMaterial would capture the flight
            // material and the restore would keep the flight look; for the same reason it is
            // skipped while the head is off the neck, the look being on already.
            if (head.parent == neck)
                defaultMaterial = renderer.material;
            renderer.material = flightCamHeadMaterial;
            head.parent = armature.parent;
            // The head was reparented on the line before, so it keeps its scale while the rest of
            // the body collapses to nothing.
            armature.localScale = Vector3.zero;
            armature.parent.localPosition = new Vector3(0, 1.5f, 0);
            armature.parent.localEulerAngles = new Vector3(20, 0, 0);
            interactionVisualsInstance.transform.parent = head;
            // The look differs by authority. On peers without state authority the visuals sit 0.1
            // above the head and the trail is shown. On the state authority peer they sit lower
            // and forward, with particles and trail hidden.
            if (!HasStateAuthority)
            {
                var newPosition = new Vector3(0, 0.1f, 0);
                interactionVisualsInstance.transform.localPosition = newPosition;
                trail.transform.SetParent(head, false);
                trail.gameObject.SetActive(true);
            }
            else
            {
                
                var newPosition = new Vector3(0, -0.2f, 0.1f);
                interactionVisualsInstance.transform.localPosition = newPosition;
                SetupParticles();
                interactionParticles.SetActive(false);
                trail.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Undoes EnableFlightVisuals step by step. It can run without a previous enable, as when
        /// SetupDesktopAnimationControl applies a flight mode that is off; the head is then already
        /// on the neck and the material is left alone.
        /// </summary>
        public void DisableFlightVisuals()
        {
            if (armature == null)
                return;

            // The material is only restored if a default was captured by an earlier enable.
            if (defaultMaterial != null && renderer != null)
            {
                renderer.material = defaultMaterial;
            }

            armature.localScale = Vector3.one;
            head.parent = neck;
            armature.parent.localPosition = Vector3.zero;
            armature.parent.localEulerAngles = Vector3.zero;
            // Puts the visuals back on the hand at the prefab's own local offset, the same
            // placement used at setup.
            interactionVisualsInstance.transform.parent = hand;
            interactionVisualsInstance.transform.localPosition = interactionVisuals.transform.localPosition;
            trail.gameObject.SetActive(false);
            // This runs on every peer that switches flight off, not only on the input authority.
            PlayerViewChanger.Instance.UpdateAvatarVisuals(false);
        }

        /// <summary>
        /// Called once the Ready Player Me avatar has loaded. It wires every bone, component and
        /// visual the rest of the class relies on, so its steps are ordered: bones first, then IK,
        /// then limits, then visuals, then flight state.
        /// </summary>
        public void SetupDesktopAnimationControl(CompletionEventArgs args)
        {
            armature = args.Avatar.transform.FindChildRecursive("Armature");
            head = args.Avatar.transform.FindChildRecursive("Head");
            // Captured before any flight reparenting, so it is the head's true parent and can be
            // used to restore it later.
            neck = head.parent;
            renderer = args.Avatar.GetMeshRenderer(MeshType.FullBody);
            trail.gameObject.SetActive(false);
            spacesDesktopPlayerController = FindObjectOfType<SpacesDesktopPlayerController>();
            animator = args.Avatar.GetComponent<Animator>();
            if (animator == null)
                animator = args.Avatar.AddComponent<Animator>();

            gender = args.Metadata.OutfitGender;
            // This always starts with the first-person controller of the matching gender.
            // SetAvatarMode or a change of isFirstPerson switches it later.
            animator.runtimeAnimatorController = args.Metadata.OutfitGender == OutfitGender.Masculine ? animController_M : animController_F;

            animator.applyRootMotion = false;

            // Takes the first CharacterController in the scene. If none exists, both the local
            // event hookup below and MovementEvaluation are skipped.
            localCharacterController = FindObjectOfType<CharacterController>();

            armIK = args.Avatar.GetComponent<ArmIK>();
            if (armIK == null)
                armIK = args.Avatar.AddComponent<ArmIK>();

            var chest = args.Avatar.transform.FindChildRecursive("Spine2");
            var shoulder = args.Avatar.transform.FindChildRecursive("RightShoulder");
            var upperArm = shoulder.FindChildRecursive("RightArm");
            var foreArm = upperArm.FindChildRecursive("RightForeArm");
            hand = foreArm.FindChildRecursive("RightHand");
            var rootObject = args.Avatar.transform;

            // Both targets are looked up by name as siblings of this object. The desktop target is
            // what the arm points at, and the hand target is the solver's arm target.
            desktopIkTarget = transform.parent.Find("IK Target");
            handIkTarget = transform.parent.Find("IK Hand Target");

            // The chain runs from Spine2 through the right shoulder to the right hand, with the
            // avatar root as the root. These bone names follow the Ready Player Me skeleton.
            armIK.solver.SetChain(chest, shoulder, upperArm, foreArm, hand, rootObject);

            // With both master weights at 0 the arm follows animation only. The ramps in
            // SwitchTargetRoutine raise them while the player is pointing or grabbing.
            armIK.solver.IKRotationWeight = 0;
            armIK.solver.IKPositionWeight = 0;

            armIK.solver.arm.positionWeight = 1;
            armIK.solver.arm.rotationWeight = 1;
            armIK.solver.arm.shoulderRotationMode = IKSolverVR.Arm.ShoulderRotationMode.YawPitch;
            armIK.solver.arm.shoulderPitchOffset = 0;
            armIK.solver.arm.shoulderYawOffset = 0;
            // Half the shoulder's rotation and twist is given over to the solver, so the upper arm
            // does most of the reaching.
            armIK.solver.arm.shoulderRotationWeight = 0.5f;
            armIK.solver.arm.shoulderTwistWeight = 0.5f;
            armIK.solver.arm.target = handIkTarget;

            // The sphere is parented to the chest so it moves with the torso. Its local position
            // comes from the template, and its scale is 0.5 for a feminine outfit and 0.6 for any
            // other.
            ikProjectionSphereInstance = Instantiate(ikProjectionSphere.gameObject, chest).GetComponent<SphereCollider>();
            ikProjectionSphereInstance.transform.localPosition = ikProjectionSphere.transform.localPosition;
            if (args.Metadata.OutfitGender == OutfitGender.Feminine)
                ikProjectionSphereInstance.transform.localScale = new Vector3(0.5f, 0.5f,0.5f);
            else
                ikProjectionSphereInstance.transform.localScale = new Vector3(0.6f, 0.6f, 0.6f);
            handIkTarget.GetComponent<HandTargetPositioner>().sphereCollider = ikProjectionSphereInstance;

            // Each limit copies its data from the matching bone of the reference rig, so the
            // reference's hierarchy must be shoulder, then arm, then forearm, then hand, each as
            // first child. GetChild(0) throws if a level is missing.
            var rotLimitShoulder = shoulder.gameObject.AddComponent<RotationLimitSpline>();
            CopySplineLimitData(rotLimitShoulder, rightShoulder.GetComponent<RotationLimitSpline>());
            shoulderLimitEnforcer = shoulder.gameObject.AddComponent<IKLimitEnforcer>();

            var refShoulder2 = rightShoulder.GetChild(0);
            var rotLimitArm = upperArm.gameObject.AddComponent<RotationLimitSpline>();
            CopySplineLimitData(rotLimitArm, refShoulder2.GetComponent<RotationLimitSpline>());
            armLimitEnforcer = upperArm.gameObject.AddComponent<IKLimitEnforcer>();

            // The forearm gets a hinge limit and the hand a polygonal limit. Their fields are
            // copied one by one, as CopySplineLimitData does for the spline limits.
            var refArm = refShoulder2.GetChild(0);
            var rotLimitForeArm = foreArm.gameObject.AddComponent<RotationLimitHinge>();
            var refForeArm = refArm.GetComponent<RotationLimitHinge>();
            rotLimitForeArm.axis = refForeArm.axis;
            rotLimitForeArm.defaultLocalRotation = refForeArm.defaultLocalRotation;
            rotLimitForeArm.enabled = refForeArm.enabled;
            rotLimitForeArm.max = refForeArm.max;
            rotLimitForeArm.min = refForeArm.min;
            rotLimitForeArm.useLimits = refForeArm.useLimits;
            rotLimitForeArm.zeroAxisDisplayOffset = refForeArm.zeroAxisDisplayOffset;
            foreArmLimitEnforcer = foreArm.gameObject.AddComponent<IKLimitEnforcer>();

            var refForeArm2 = refArm.GetChild(0);
            var rotLimitHand = hand.gameObject.AddComponent<RotationLimitPolygonal>();
            var refHand = refForeArm2.GetComponent<RotationLimitPolygonal>();
            rotLimitHand.axis = refHand.axis;
            rotLimitHand.defaultLocalRotation = refHand.defaultLocalRotation;
            rotLimitHand.enabled = refHand.enabled;
            rotLimitHand.P = refHand.P;
            rotLimitHand.points = refHand.points;
            rotLimitHand.reachCones = refHand.reachCones;
            rotLimitHand.smoothIterations = refHand.smoothIterations;
            rotLimitHand.twistLimit = refHand.twistLimit;
            handLimitEnforcer = hand.gameObject.AddComponent<IKLimitEnforcer>();
            // The enforcers start at zero strength, so the copied limits only take hold as a point
            // or grab ramp raises them to 1.
            SetLimitEnforecment(0);

            // Created without a parent and then attached, keeping the prefab's local offset. It is
            // inactive until SwitchTargetRoutine turns it on.
            interactionVisualsInstance = Instantiate(interactionVisuals);
            interactionVisualsInstance.transform.SetParent(hand);
            interactionVisualsInstance.transform.localPosition = interactionVisuals.transform.localPosition;
            beam = interactionVisualsInstance.GetComponentInChildren<InteractionBeam>();
            beam.target = desktopIkTarget;
            interactionVisualsInstance.SetActive(false);
            // Runs after the visuals instance exists, because both flight visual methods move it.
            // A peer that joins while this avatar is flying gets the flight look right away.
            InitFlighMode();

            // Remote copies of an avatar stop here. They get IK state only through the networked
            // structs and their callbacks.
            if (localCharacterController == null || !spacesAvatarSyncFusion.isLocalPlayer())
                return;

            var desktopIkScript = desktopIkTarget.GetComponent<DesktopAvatarIKTarget>();
            desktopIkScript.targetToFollow = localCharacterController.GetComponentInChildren<SYLERIX_Controller>().transform;
            desktopIkScript.controller = desktopIkScript.targetToFollow.GetComponent<SYLERIX_Controller>();
            // The local player's desktop IK target raises these events. Losing a target relaxes
            // the arm, acquiring one points at it, and grabbing one tightens the grip.
            desktopIkScript.targetLost += ResetIKTarget;
            desktopIkScript.targetAcquired += EnablePointIK;
            desktopIkScript.targetGrabbed += EnableGrabIK;
        }

        /// <summary>
        /// Re-sends the current networked flag through SwitchFlightMode, so the camera rule in that
        /// method's summary also applies at load.
        /// </summary>
        private void InitFlighMode()
        {
            SwitchFlightMode(isFlightMode);
        }

        /// <summary>
        /// Copies the fields that define a spline limit from a reference component onto a freshly
        /// added one.
        /// </summary>
        private static void CopySplineLimitData(RotationLimitSpline newLimits, RotationLimitSpline referenceLimits)
        {
            newLimits.spline = referenceLimits.spline;
            newLimits.twistLimit = referenceLimits.twistLimit;
            newLimits.axis = referenceLimits.axis;
            newLimits.defaultLocalRotation = referenceLimits.defaultLocalRotation;
            newLimits.enabled = referenceLimits.enabled;
        }

        /// <summary>
        /// Sets one strength for all four arm limits. Callers pass 0 for no limiting, 1 for full,
        /// or values in between during a ramp.
        /// </summary>
        private void SetLimitEnforecment(float strength)
        {
            shoulderLimitEnforcer.limitStrength = strength;
            armLimitEnforcer.limitStrength = strength;
            foreArmLimitEnforcer.limitStrength = strength;
            handLimitEnforcer.limitStrength = strength;
        }

        /// <summary>
        /// Any running ramp is stopped first, so the new one starts from the weights the arm has
        /// right now. A call in the middle of a ramp therefore eases from the midpoint rather than
        /// jumping.
        /// </summary>
        private void ResetIKTarget()
        {
            if (armIK == null)
                return;

            if (switchTargetRoutine != null)
                StopCoroutine(switchTargetRoutine);

            // Eases both IK weights and the limit strength to 0 and hides the visuals, which hands
            // the arm back to the animation.
            switchTargetRoutine = StartCoroutine(SwitchTargetRoutine(armIK.solver.IKPositionWeight, armIK.solver.IKRotationWeight, 0, 0, shoulderLimitEnforcer.limitStrength, 0, false, false));
            PlayerIkRef.IsPointing = false;
            PlayerIkRef.IsGrabbing = false;
        }

        /// <summary>
        /// Pointing uses 0.9 rather than full weight for position and rotation. The limits go to
        /// full strength and the beam is shown in its non-grab color.
        /// </summary>
        private void EnablePointIK()
        {
            if (armIK == null)
                return;

            if (switchTargetRoutine != null)
                StopCoroutine(switchTargetRoutine);

            switchTargetRoutine = StartCoroutine(SwitchTargetRoutine(
                armIK.solver.IKPositionWeight, armIK.solver.IKRotationWeight, 0.9f, 0.9f, 
                shoulderLimitEnforcer.limitStrength, 1, true, false));
            PlayerIkRef.IsPointing = true;
            PlayerIkRef.IsGrabbing = false;
        }

        /// <summary>
        /// Grabbing drives the arm fully onto the target, with limits at full strength and the beam
        /// in its grab color.
        /// </summary>
        private void EnableGrabIK()
        {
            if (armIK == null)
                return;

            if (switchTargetRoutine != null)
                StopCoroutine(switchTargetRoutine);

            switchTargetRoutine = StartCoroutine(SwitchTargetRoutine(
                armIK.solver.IKPositionWeight, armIK.solver.IKRotationWeight, 1, 1, 
                shoulderLimitEnforcer.limitStrength, 1, true, true));
            PlayerIkRef.IsPointing = false;
            PlayerIkRef.IsGrabbing = true;
        }

        /// <summary>
        /// After a 0.1 second delay it sets the visuals and beam color, then eases over 0.5
        /// seconds. For example, going from 0 to 0.9, a time of 0.25 gives t = 0.5 and a weight of
        /// 0.45. Unity's SmoothStep clamps t to 1, so the final frame lands exactly on the end
        /// values even when time overshoots 0.5.
        /// </summary>
        private IEnumerator SwitchTargetRoutine(float startPosWeight, float startRotWeight, float endPosWeight, float endRotWeight, float limitStart, float limitEnd, bool visuals, bool isGrabbed)
        {
            float time = 0;

            yield return new WaitForSeconds(0.1f);

            // The visuals switch at the start of the ramp, not at its end, so the beam shows or
            // hides while the arm is still moving.
            interactionVisualsInstance.SetActive(visuals);

            if (visuals)
            {
                beam.SetColor(isGrabbed);
            }

            while (time < 0.5f)
            {
                time += Time.deltaTime;
                armIK.solver.IKPositionWeight = Mathf.SmoothStep(startPosWeight, endPosWeight, time / 0.5f);
                armIK.solver.IKRotationWeight = Mathf.SmoothStep(startRotWeight, endRotWeight, time / 0.5f);
                SetLimitEnforecment(Mathf.SmoothStep(limitStart, limitEnd, time / 0.5f));
                yield return null;
            }

            // Clearing the handle marks that no ramp is running. StopCoroutine in the three
            // callers is only reached for a ramp still in progress.
            switchTargetRoutine = null;
        }

        /// <summary>
        /// Runs every frame through Update, and only on the local player with a
        /// CharacterController. Each state sets all four booleans, so at most one of walking,
        /// running and idle is true per frame.
        /// </summary>
        private void MovementEvaluation()
        {
            if (localCharacterController == null || !spacesAvatarSyncFusion.isLocalPlayer())
                return;

            // The networked IK pose is only refreshed in desktop mode. In any other mode it keeps
            // its last value.
            if (Singleton<GamemodeManager>.Instance.gameMode == GamemodeManager.eGameMode.DESKTOP)
            {
                PlayerIkVectorsRef.TargetPosition = desktopIkTarget.position;
                PlayerIkVectorsRef.TargetRotation = desktopIkTarget.rotation;
            }
            if (Singleton<GamemodeManager>.Instance.gameMode == GamemodeManager.eGameMode.DESKTOP)
            {
                // A controller that is not moving at all counts as idle, whatever input is held.
                if (localCharacterController.velocity.magnitude > 0)
                {
                    // Moving with no movement axis input, such as while being carried or falling,
                    // also counts as idle.
                    if (Input.GetAxis(VERTICAL) != 0 || Input.GetAxis(HORIZONTAL) != 0)
                    {
                        // Shift while crouching does not run. It falls through to the crouch
                        // branch below.
                        if (Input.GetKey(KeyCode.LeftShift) && !spacesDesktopPlayerController.m_IsCrouching)
                        {
                            // Vertical speed above 5 counts as jumping and below -10 as falling.
                            // Anything in between sets neither; for example, y = -3 clears both.
                            if (localCharacterController.velocity.y > 5)
                            {
                                PlayerAnimationRef.IsJumping = true;
                            }
                            else
                            {
                                PlayerAnimationRef.IsJumping = false;
                            }

                            if (localCharacterController.velocity.y < -10)
                            {
                                PlayerAnimationRef.IsFalling = true;
                            }
                            else
                            {
                                PlayerAnimationRef.IsFalling = false;
                            }
                            PlayerAnimationRef.IsWalking = false;
                            PlayerAnimationRef.IsRunning = true;
                            PlayerAnimationRef.IsIdle = false;
                            PlayerAnimationRef.IsCrouching = false;
                            // The axis values are only written in the three moving-with-input
                            // branches. The idle branches leave the last Horizontal and Vertical
                            // values in the struct.
                            PlayerAnimationRef.Horizontal = Input.GetAxis(HORIZONTAL);
                            PlayerAnimationRef.Vertical = Input.GetAxis(VERTICAL);
                        }
                        else
                        {
                            // Crouch movement keeps the axes, so the animator can blend crouched
                            // walking by direction.
                            if (spacesDesktopPlayerController.m_IsCrouching)
                            {
                                if (localCharacterController.velocity.y > 5)
                                {
                                    PlayerAnimationRef.IsJumping = true;
                                }
                                else
                                {
                                    PlayerAnimationRef.IsJumping = false;
                                }

                                if (localCharacterController.velocity.y < -10)
                                {
                                    PlayerAnimationRef.IsFalling = true;
                                }
                                else
                                {
                                    PlayerAnimationRef.IsFalling = false;
                                }
                                PlayerAnimationRef.IsWalking = false;
                                PlayerAnimationRef.IsRunning = false;
                                PlayerAnimationRef.IsIdle = false;
                                PlayerAnimationRef.IsCrouching = true;
                                PlayerAnimationRef.Horizontal = Input.GetAxis(HORIZONTAL);
                                PlayerAnimationRef.Vertical = Input.GetAxis(VERTICAL);
                            }
                            else
                            {
                                if (localCharacterController.velocity.y > 5)
                                {
                                    PlayerAnimationRef.IsJumping = true;
                                }
                                else
                                {
                                    PlayerAnimationRef.IsJumping = false;
                                }

                                if (localCharacterController.velocity.y < -10)
                                {
                                    PlayerAnimationRef.IsFalling = true;
                                }
                                else
                                {
                                    PlayerAnimationRef.IsFalling = false;
                                }
                                PlayerAnimationRef.IsWalking = true;
                                PlayerAnimationRef.IsRunning = false;
                                PlayerAnimationRef.IsIdle = false;
                                PlayerAnimationRef.IsCrouching = false;
                                PlayerAnimationRef.Horizontal = Input.GetAxis(HORIZONTAL);
                                PlayerAnimationRef.Vertical = Input.GetAxis(VERTICAL);
                            }
                        }
                    }
                    else
                    {
                        // The jump and fall tests repeat in every branch, so they hold whether the
                        // player is moving, idle or not in desktop mode.
                        if (localCharacterController.velocity.y > 5)
                        {
                            PlayerAnimationRef.IsJumping = true;
                        }
                        else
                        {
                            PlayerAnimationRef.IsJumping = false;
                        }

                        if (localCharacterController.velocity.y < -10)
                        {
                            PlayerAnimationRef.IsFalling = true;
                        }
                        else
                        {
                            PlayerAnimationRef.IsFalling = false;
                        }
                        PlayerAnimationRef.IsWalking = false;
                        PlayerAnimationRef.IsRunning = false;
                        PlayerAnimationRef.IsIdle = true;
                        // An idle player can still be crouching, so the crouch flag is copied from
                        // the controller here and not forced off.
                        if (spacesDesktopPlayerController.m_IsCrouching)
                            PlayerAnimationRef.IsCrouching = true;
                        else
                            PlayerAnimationRef.IsCrouching = false;
                    }
                }
                else
                {
                    if (localCharacterController.velocity.y > 5)
                    {
                        PlayerAnimationRef.IsJumping = true;
                    }
                    else
                    {
                        PlayerAnimationRef.IsJumping = false;
                    }

                    if (localCharacterController.velocity.y < -10)
                    {
                        PlayerAnimationRef.IsFalling = true;
                    }
                    else
                    {
                        PlayerAnimationRef.IsFalling = false;
                    }
                    PlayerAnimationRef.IsWalking = false;
                    PlayerAnimationRef.IsRunning = false;
                    PlayerAnimationRef.IsIdle = true;

                    if (spacesDesktopPlayerController.m_IsCrouching)
                        PlayerAnimationRef.IsCrouching = true;
                    else
                        PlayerAnimationRef.IsCrouching = false;
                }
            }
            else
            {
                // Outside desktop mode the player is always reported idle, with jump, fall and
                // crouch still taken from the controller.
                if (localCharacterController.velocity.y > 5)
                {
                    PlayerAnimationRef.IsJumping = true;
                }
                else
                {
                    PlayerAnimationRef.IsJumping = false;
                }

                if (localCharacterController.velocity.y < -10)
                {
                    PlayerAnimationRef.IsFalling = true;
                }
                else
                {
                    PlayerAnimationRef.IsFalling = false;
                }
                PlayerAnimationRef.IsWalking = false;
                PlayerAnimationRef.IsRunning = false;
                PlayerAnimationRef.IsIdle = true;

                if (spacesDesktopPlayerController.m_IsCrouching)
                    PlayerAnimationRef.IsCrouching = true;
                else
                    PlayerAnimationRef.IsCrouching = false;
            }

            // The local animator is driven directly from the struct each frame, in the same order
            // ApplyMovementToAnimation uses.
            if (animator != null)
            {
                animator.SetBool(ISWALKING, PlayerAnimationRef.IsWalking);
                animator.SetBool(ISRUNNING, PlayerAnimationRef.IsRunning);
                animator.SetBool(ISIDLE, PlayerAnimationRef.IsIdle);
                animator.SetFloat(HORIZONTAL, PlayerAnimationRef.Horizontal);
                animator.SetFloat(VERTICAL, PlayerAnimationRef.Vertical);
                animator.SetBool(ISJUMPING, PlayerAnimationRef.IsJumping);
                animator.SetBool(ISFALLING, PlayerAnimationRef.IsFalling);
                animator.SetBool(ISCROUCHING, PlayerAnimationRef.IsCrouching);
            }

            // While flying, the local player's parent transform takes the main camera's pose, so
            // the floating head goes wherever the camera looks.
            if(isFlightMode)
            {
                transform.parent.position = Camera.main.transform.position;
                transform.parent.rotation = Camera.main.transform.rotation;
            }
        }

        /// <summary>
        /// The change callback for the movement struct, and also called by SetAvatarModeProxies
        /// after a controller swap. It is a no-op until an animator exists.
        /// </summary>
        protected static void ApplyMovementToAnimation(Changed<RPM_AvatarDesktopAnimationController> changed)
        {
            if (changed.Behaviour.animator == null)
                return;

            changed.Behaviour.animator.SetBool(ISWALKING, changed.Behaviour.PlayerAnimationRef.IsWalking);
            changed.Behaviour.animator.SetBool(ISRUNNING, changed.Behaviour.PlayerAnimationRef.IsRunning);
            changed.Behaviour.animator.SetBool(ISIDLE, changed.Behaviour.PlayerAnimationRef.IsIdle);
            changed.Behaviour.animator.SetFloat(HORIZONTAL, changed.Behaviour.PlayerAnimationRef.Horizontal);
            changed.Behaviour.animator.SetFloat(VERTICAL, changed.Behaviour.PlayerAnimationRef.Vertical);
            changed.Behaviour.animator.SetBool(ISJUMPING, changed.Behaviour.PlayerAnimationRef.IsJumping);
            changed.Behaviour.animator.SetBool(ISFALLING, changed.Behaviour.PlayerAnimationRef.IsFalling);
            changed.Behaviour.animator.SetBool(ISCROUCHING, changed.Behaviour.PlayerAnimationRef.IsCrouching);
        }

        /// <summary>
        /// Turns the networked IK flags back into a ramp on this peer. Pointing is checked before
        /// grabbing, and if neither is set the arm relaxes.
        /// </summary>
        protected static void ApplyIkToAvatar(Changed<RPM_AvatarDesktopAnimationController> changed)
        {
            if (changed.Behaviour.armIK == null)
                return;

            // Each call writes PlayerIkRef again and restarts the ramp from the current weights,
            // so repeating the same state only eases the arm back to the same end values.
            if (changed.Behaviour.PlayerIkRef.IsPointing)
                changed.Behaviour.EnablePointIK();
            else if (changed.Behaviour.PlayerIkRef.IsGrabbing)
                changed.Behaviour.EnableGrabIK();
            else
                changed.Behaviour.ResetIKTarget();
        }

        /// <summary>
        /// Copies the networked pose onto this peer's desktop IK target, which the arm solver and
        /// the beam both follow.
        /// </summary>
        protected static void UpdateIkVectors(Changed<RPM_AvatarDesktopAnimationController> changed)
        {
            if (changed.Behaviour.desktopIkTarget == null)
                return;

            changed.Behaviour.desktopIkTarget.position = changed.Behaviour.PlayerIkVectorsRef.TargetPosition;
            changed.Behaviour.desktopIkTarget.rotation = changed.Behaviour.PlayerIkVectorsRef.TargetRotation;
        }

        /// <summary>
        /// ResetIKTarget, EnablePointIK and EnableGrabIK never set both flags true together. Both
        /// false means the arm is relaxed.
        /// </summary>
        public struct PlayerIkNetworkStruct : INetworkStruct
        {
            public bool IsPointing { get; set; }

            public bool IsGrabbing { get; set; }
        }

        /// <summary>
        /// The world pose of the desktop IK target, written by the local player in desktop mode.
        /// </summary>
        public struct PlayerIkVectorsNetworkStruct : INetworkStruct
        {
            public Vector3 TargetPosition { get; set; }

            public Quaternion TargetRotation { get; set; }
        }

        /// <summary>
        /// One frame's movement state as worked out by MovementEvaluation. The names match the
        /// animator parameters they are copied into.
        /// </summary>
        public struct PlayerAnimationNetworkStruct : INetworkStruct
        {
            public bool IsIdle { get; set; }

            public bool IsWalking { get; set; }

            public bool IsCrouching { get; set; }

            public bool IsRunning { get; set; }

            public bool IsJumping { get; set; }

            public bool IsFalling { get; set; }

            /// <summary>
            /// These are raw Input.GetAxis values of the axes with the same names, kept from the
            /// last frame that had movement input.
            /// </summary>
            public float Horizontal { get; set; }

            public float Vertical { get; set; }
        }
    }
}
