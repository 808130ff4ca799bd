/*
 * Drives a networked avatar's animation, right-arm IK and flight look for a desktop player.
 * Setup2DAnimationControl runs once the avatar model has loaded: it finds bones, picks a
 * gender-specific animator controller, builds the ArmIK chain with rotation limits copied from
 * template bones, and spawns the interaction beam on the hand. On the local player, Update reads
 * the character and player controllers each frame into networked structs. Other peers receive
 * those structs through change callbacks that set animator parameters, move the desktop IK target
 * and start the same point, grab or reset blend. View mode and flight mode are networked flags
 * whose callbacks swap controllers or reparent the head, and most of these paths do nothing until
 * setup has run.
 */
using System.Collections;
using Fusion;
using RootMotion.FinalIK;
using Pritatec;
using Spaces.Gamemode;
using Spaces.Movement;
using Spaces.Vehicle;
using ReadyPlayerMe.Core;
using UnityEngine;
using GameMode = Spaces.Gamemode.GameMode;

namespace Spaces
{
    /// <summary>
    /// Lives on a child of the player object: transform.parent holds the "IK Target" and "IK Hand
    /// Target" children, and it is the object moved to the main camera in flight mode.
    /// </summary>
    public class RPM_Avatar2DAnimationController : NetworkBehaviour
    {
        /// <summary>
        /// Its isLocalPlayer() result decides which peer writes networked state and wires the IK
        /// target events.
        /// </summary>
        [SerializeField] private SpacesAvatarSyncFusion spacesAvatarSyncFusion;
        /// <summary>
        /// The plain pair is used in first-person view and right after setup; the _3P pair below is
        /// used in third person.
        /// </summary>
        [SerializeField] RuntimeAnimatorController animController_F;
        [SerializeField] RuntimeAnimatorController animController_M;
        
        [SerializeField] RuntimeAnimatorController animController_F_3P;
        [SerializeField] RuntimeAnimatorController animController_M_3P;
        /// <summary>
        /// Template bone chain: the limit components on this bone, its first child (arm), that
        /// child's first child (forearm hinge) and the next first child (hand polygon) are copied
        /// onto the avatar's bones, so the template must keep that order.
        /// </summary>
        [SerializeField] Transform rightShoulder;
        /// <summary>
        /// Prefab whose copy is parented to Spine2 and handed to the hand target's
        /// HandTargetPositioner; the copy takes the prefab's local position and a scale chosen by
        /// gender.
        /// </summary>
        [SerializeField] SphereCollider ikProjectionSphere;
        SphereCollider ikProjectionSphereInstance;
        /// <summary>
        /// Beam visuals prefab; its own localPosition is reused as the offset on the hand each time
        /// the instance is attached there.
        /// </summary>
        [SerializeField] GameObject interactionVisuals;
        GameObject interactionVisualsInstance;
        /// <summary>
        /// Found lazily by SetupParticles from the first ParticleSystem under the visuals instance,
        /// so it stays null until that instance exists.
        /// </summary>
        private GameObject interactionParticles;


        Animator animator;
        ArmIK armIK;
        Transform desktopIkTarget;
        Transform handIkTarget;
        Transform hand;
        /// <summary>
        /// The blend now running, if any; each of the three IK mode methods stops it before
        /// starting a new one, so two blends never write the weights at the same time.
        /// </summary>
        Coroutine switchTargetRoutine;
        CharacterController localCharacterController;
        /// <summary>
        /// Set during setup and read by both view-mode paths to choose between the masculine and
        /// feminine controllers.
        /// </summary>
        OutfitGender gender;

        /// <summary>
        /// Null until setup; both flight visual methods treat it as the sign that the avatar is
        /// ready.
        /// </summary>
        Transform armature;
        Transform head;
        Transform neck;
        RPM_AvatarManager avatarManager;

        [SerializeField] Material flightCamHeadMaterial;

        /// <summary>
        /// Head material saved on entering flight and put back on leaving it.
        /// </summary>
        Material defaultMaterial;
        Renderer renderer;

        [SerializeField] GameObject trail;

        IKLimitEnforcer shoulderLimitEnforcer;
        IKLimitEnforcer armLimitEnforcer;
        IKLimitEnforcer foreArmLimitEnforcer;
        IKLimitEnforcer handLimitEnforcer;

        InteractionBeam beam;

        ISpaces2DPlayerController spacesPlayerController;

        /// <summary>
        /// Parameter names shared by the local writes in MovementEvaluation and the remote writes
        /// in ApplyMovementToAnimation.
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
        /// Written by SetAvatarMode; the change callback repeats the controller choice on peers
        /// that see the new value.
        /// </summary>
        [Networked(OnChanged = nameof(SetAvatarModeProxies))]
        private NetworkBool isFirstPerson { get; set; }

        /// <summary>
        /// Written only by the local player in SwitchFlightMode.
        /// </summary>
        [Networked(OnChanged = nameof(SwitchFlightModeProxies))]
        private NetworkBool isFlightMode { get; set; }

        /// <summary>
        /// Written each frame by MovementEvaluation on the local player; its callback pushes the
        /// values into the animator.
        /// </summary>
        [Networked(OnChanged = nameof(ApplyMovementToAnimation))]
        private ref PlayerAnimationNetworkStruct PlayerAnimationRef => ref MakeRef<PlayerAnimationNetworkStruct>();

        /// <summary>
        /// The three IK mode methods always set both flags together, so at most one of them is
        /// true.
        /// </summary>
        [Networked(OnChanged = nameof(ApplyIkToAvatar))]
        private ref PlayerIkNetworkStruct PlayerIkRef => ref MakeRef<PlayerIkNetworkStruct>();

        /// <summary>
        /// Desktop IK target pose, written by the local player only in SpatialComputing game mode
        /// and copied onto the target by UpdateIkVectors.
        /// </summary>
        [Networked(OnChanged = nameof(UpdateIkVectors))]
        private ref PlayerIkVectorsNetworkStruct PlayerIkVectorsRef => ref MakeRef<PlayerIkVectorsNetworkStruct>();

        /// <summary>
        /// Matches the avatar to this peer's camera view: first person gets the plain controllers
        /// and hidden particles, third person the _3P controllers and visible particles.
        /// isFirstPerson is written even when the animator does not exist yet.
        /// </summary>
        public void SetAvatarMode()
        {
            if (PlayerViewChanger.Instance.IsFirstPersonView)
            {
                if (animator != null)
                {
                    animator.runtimeAnimatorController = gender == OutfitGender.Masculine ? animController_M : animController_F;
                }

                isFirstPerson = true;
                // Called in both branches because the particle object may not have been found yet;
                // before setup it stays null, hence the check that follows.
                SetupParticles();
                if (interactionParticles != null)
                {
                    interactionParticles.SetActive(false);
                }
            }
            else
            {
                if (animator != null)
                {
                    animator.runtimeAnimatorController = gender == OutfitGender.Masculine ? animController_M_3P : animController_F_3P;
                }

                isFirstPerson = false;
                SetupParticles();
                if (interactionParticles != null)
                {
                    interactionParticles.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Also run by InitFlighMode after setup with the current networked value, so it handles
        /// both a fresh toggle and catching up on an existing state.
        /// </summary>
        public void SwitchFlightMode(bool toFlight)
        {
            // Entering flight on the owning client in third person pulls the camera in to
            // distance 0, so flight is always seen from the head.
            if (toFlight && HasInputAuthority && !PlayerViewChanger.Instance.IsFirstPersonView)
            {
                PlayerViewChanger.Instance.ToggleCameraZoom();
                PlayerViewChanger.Instance.UpdateAvatarVisuals(false);
                PlayerViewChanger.Instance.SetTargetDistance(0);
            }

            // Peers other than the local player only apply the visuals below from the value they
            // already hold.
            if (spacesAvatarSyncFusion.isLocalPlayer())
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
        /// Searches only while nothing has been found, so later calls do nothing. The true argument
        /// makes the search include inactive children, which matters because the visuals instance
        /// is deactivated at the end of setup.
        /// </summary>
        private void SetupParticles()
        {
            if (interactionParticles == null && interactionVisualsInstance != null)
            {
                var particleSystem = interactionVisualsInstance.GetComponentInChildren<ParticleSystem>(true);
                if (particleSystem != null)
                {
                    interactionParticles = particleSystem.gameObject;
                }
            }
        }
        /// <summary>
        /// Change callback for isFirstPerson that repeats SetAvatarMode's controller choice from
        /// the networked flag, then reapplies the networked movement values to whichever controller
        /// is now assigned.
        /// </summary>
        protected static void SetAvatarModeProxies(Changed<RPM_Avatar2DAnimationController> changed)
        {
            RPM_Avatar2DAnimationController behaviour = changed.Behaviour;
            if (behaviour.animator == null) return;
            if (behaviour.isFirstPerson)
            {
                behaviour.animator.runtimeAnimatorController = behaviour.gender == OutfitGender.Masculine 
                    ? behaviour.animController_M 
                    : behaviour.animController_F;
            }
            else 
            {
                behaviour.animator.runtimeAnimatorController = behaviour.gender == OutfitGender.Masculine 
                    ? behaviour.animController_M_3P 
                    : behaviour.animController_F_3P;
            }
            // should not be needed, but reset anyways
            ApplyMovementToAnimation(changed);
        }

        /// <summary>
        /// Change callback for isFlightMode; unlike SwitchFlightMode it leaves the camera alone and
        /// only swaps the visuals.
        /// </summary>
        protected static void SwitchFlightModeProxies(Changed<RPM_Avatar2DAnimationController> changed)
        {
            RPM_Avatar2DAnimationController behaviour = changed.Behaviour;
            if (behaviour.isFlightMode)
            {
                behaviour.EnableFlightVisuals();
            }
            else
            {
                behaviour.DisableFlightVisuals();
            }
        }

        /// <summary>
        /// MovementEvaluation returns at once on peers that are not the local player or that have
        /// no character controller.
        /// </summary>
        public void Update()
        {
            MovementEvaluation();
        }

        /// <summary>
        /// Turns the avatar into a floating head: the head moves from the neck onto the armature's
        /// parent, the armature is scaled to zero, and that parent is raised 1.5 units and pitched
        /// 20 degrees down. The beam visuals are then attached to the head.
        /// </summary>
        public void EnableFlightVisuals()
        {
            if (armature == null) return;

            // The current head material is stored first so DisableFlightVisuals can put it back;
            // while the head is off the neck the flight look is on already (this peer's own change
            // callback), and the stored material is kept.
            if (head.parent == neck)
                defaultMaterial = renderer.material;
            renderer.material = flightCamHeadMaterial;
            head.parent = armature.parent;
            // Zero scale collapses whatever is still under the armature; the head was moved to the
            // armature's parent on the line before, so it is not affected.
            armature.localScale = Vector3.zero;
            armature.parent.localPosition = new Vector3(0f, 1.5f, 0f);
            armature.parent.localEulerAngles = new Vector3(20f, 0f, 0f);

            interactionVisualsInstance.transform.parent = head;

            // The state authority sees the beam just below and ahead of its own head with
            // particles and trail hidden; other peers see the beam slightly above the head with a
            // visible trail attached to it.
            if (HasStateAuthority)
            {
                Vector3 beamOffset = new Vector3(0f, -0.2f, 0.1f);
                interactionVisualsInstance.transform.localPosition = beamOffset;
                SetupParticles();
                interactionParticles.SetActive(false);

                trail.gameObject.SetActive(false);
            }
            else
            {
                Vector3 beamOffset = new Vector3(0, 0.1f, 0);
                interactionVisualsInstance.transform.localPosition = beamOffset;

                // False keeps the trail's local offset, so it sits at the same offset from the
                // head as it had from its previous parent.
                trail.transform.SetParent(head, false);
                trail.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Reverses EnableFlightVisuals: restores material, scale, the head's parent and the
        /// armature parent's pose, and returns the beam to the hand at the prefab's offset.
        /// </summary>
        public void DisableFlightVisuals()
        {
            if (armature == null) return;

            // defaultMaterial is null if flight was never entered on this peer, and then the head
            // keeps its current material.
            if (defaultMaterial != null && renderer != null) 
                renderer.material = defaultMaterial;
            
            armature.localScale = Vector3.one;
            head.parent = neck;
            armature.parent.localPosition = Vector3.zero;
            armature.parent.localEulerAngles = Vector3.zero;

            interactionVisualsInstance.transform.parent = hand;
            interactionVisualsInstance.transform.localPosition = interactionVisuals.transform.localPosition;
            trail.gameObject.SetActive(false);

            if (spacesAvatarSyncFusion.isLocalPlayer())
                PlayerViewChanger.Instance.UpdateAvatarVisuals(false);
        }

        /// <summary>
        /// Completion handler for the avatar load. It fills animator, armIK, armature, hand and the
        /// IK targets that the other methods check for null. Bones are looked up by name, so the
        /// rig must contain Armature, Head, Spine2, RightShoulder, RightArm, RightForeArm and
        /// RightHand.
        /// </summary>
        public void Setup2DAnimationControl(CompletionEventArgs args)
        {
            armature = args.Avatar.transform.FindChildRecursive("Armature");
            head = args.Avatar.transform.FindChildRecursive("Head");
            // The head's original parent is kept as neck so DisableFlightVisuals can reattach it
            // there.
            neck = head.parent;
            renderer = args.Avatar.GetMeshRenderer(MeshType.HeadMesh);
            trail.gameObject.SetActive(false);

            spacesPlayerController = SpacesPlayerRig.Instance.GetComponent<ISpaces2DPlayerController>();
            animator = args.Avatar.GetComponent<Animator>();
            
            if (animator == null)
            {
                animator = args.Avatar.AddComponent<Animator>();
            }

            gender = args.Metadata.OutfitGender;
            // Setup always starts with the first-person controllers; SetAvatarMode or the
            // isFirstPerson callback moves to the _3P pair.
            animator.runtimeAnimatorController = args.Metadata.OutfitGender == OutfitGender.Masculine ? 
                                                        animController_M : 
                                                        animController_F;
            // With root motion off, clips do not move the avatar's transform.
            animator.applyRootMotion = false;

            localCharacterController = SpacesPlayerRig.Instance.GetComponent<CharacterController>();

            armIK = args.Avatar.GetComponent<ArmIK>();

            if (armIK == null)
            {
                armIK = args.Avatar.AddComponent<ArmIK>();
            }

            Transform spine2 = args.Avatar.transform.FindChildRecursive("Spine2");
            Transform shoulderRight = args.Avatar.transform.FindChildRecursive("RightShoulder");
            Transform armRight = shoulderRight.FindChildRecursive("RightArm");
            Transform foreArmRight = armRight.FindChildRecursive("RightForeArm");
            hand = foreArmRight.FindChildRecursive("RightHand");
            Transform avatarRoot = args.Avatar.transform;

            // Both targets are siblings of this object under its parent, found by exact name.
            desktopIkTarget = transform.parent.Find("IK Target");
            handIkTarget = transform.parent.Find("IK Hand Target");
            armIK.solver.SetChain(spine2,
                                    shoulderRight,
                                    armRight,
                                    foreArmRight,
                                    hand,
                                    avatarRoot);

            // Whole-solver weights start at 0, so the arm stays fully animated until a point or
            // grab blend raises them; the arm's own weights stay at 1, and the hand follows
            // handIkTarget.
            armIK.solver.IKRotationWeight = 0;
            armIK.solver.IKPositionWeight = 0;
            armIK.solver.arm.positionWeight = 1;
            armIK.solver.arm.rotationWeight = 1;
            armIK.solver.arm.shoulderRotationMode = IKSolverVR.Arm.ShoulderRotationMode.YawPitch;
            armIK.solver.arm.shoulderPitchOffset = 0;
            armIK.solver.arm.shoulderYawOffset = 0;
            armIK.solver.arm.shoulderRotationWeight = 0.5f;
            armIK.solver.arm.shoulderTwistWeight = 0.5f;
            armIK.solver.arm.target = handIkTarget;

            ikProjectionSphereInstance = Instantiate(ikProjectionSphere.gameObject, spine2).GetComponent<SphereCollider>();
            ikProjectionSphereInstance.transform.localPosition = ikProjectionSphere.transform.localPosition;
            // Any gender other than Feminine gets the 0.6 scale.
            if (args.Metadata.OutfitGender == OutfitGender.Feminine) 
                ikProjectionSphereInstance.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f); // feminine
            else
                ikProjectionSphereInstance.transform.localScale = new Vector3(0.6f, 0.6f, 0.6f); // masculine
            handIkTarget.GetComponent<HandTargetPositioner>().sphereCollider = ikProjectionSphereInstance;

            // Shoulder limits
            CopySplineLimitData(shoulderRight.gameObject.AddComponent<RotationLimitSpline>(),
                                    rightShoulder.GetComponent<RotationLimitSpline>());
            // Each limit component gets an IKLimitEnforcer whose strength SetLimitEnforecment
            // drives.
            shoulderLimitEnforcer = shoulderRight.gameObject.AddComponent<IKLimitEnforcer>();

            Transform armRightTemplate = rightShoulder.GetChild(0);
            CopySplineLimitData(armRight.gameObject.AddComponent<RotationLimitSpline>(), 
                                    armRightTemplate.GetComponent<RotationLimitSpline>());
            armLimitEnforcer = armRight.gameObject.AddComponent<IKLimitEnforcer>();

            // Forearm limits
            Transform foreArmRightTemplate = armRightTemplate.GetChild(0);
            RotationLimitHinge foreArmLimitHinge = foreArmRight.gameObject.AddComponent<RotationLimitHinge>();
            RotationLimitHinge templateForeArmLimit = foreArmRightTemplate.GetComponent<RotationLimitHinge>();
            foreArmLimitHinge.axis = templateForeArmLimit.axis;
            foreArmLimitHinge.defaultLocalRotation = templateForeArmLimit.defaultLocalRotation;
            foreArmLimitHinge.enabled = templateForeArmLimit.enabled;
            foreArmLimitHinge.max = templateForeArmLimit.max;
            foreArmLimitHinge.min = templateForeArmLimit.min;
            foreArmLimitHinge.useLimits = templateForeArmLimit.useLimits;
            foreArmLimitHinge.zeroAxisDisplayOffset = templateForeArmLimit.zeroAxisDisplayOffset;
            foreArmLimitEnforcer = foreArmRight.gameObject.AddComponent<IKLimitEnforcer>();

            // Hand limits
            Transform handRightTemplate = foreArmRightTemplate.GetChild(0);
            RotationLimitPolygonal handLimitPolygon = hand.gameObject.AddComponent<RotationLimitPolygonal>();
            RotationLimitPolygonal templateHandLimitPolygon = handRightTemplate.GetComponent<RotationLimitPolygonal>();
            handLimitPolygon.axis = templateHandLimitPolygon.axis;
            handLimitPolygon.defaultLocalRotation = templateHandLimitPolygon.defaultLocalRotation;
            handLimitPolygon.enabled = templateHandLimitPolygon.enabled;
            handLimitPolygon.P = templateHandLimitPolygon.P;
            handLimitPolygon.points = templateHandLimitPolygon.points;
            handLimitPolygon.reachCones = templateHandLimitPolygon.reachCones;
            handLimitPolygon.smoothIterations = templateHandLimitPolygon.smoothIterations;
            handLimitPolygon.twistLimit = templateHandLimitPolygon.twistLimit;
            handLimitEnforcer = hand.gameObject.AddComponent<IKLimitEnforcer>();
            // Limits start off, matching the zero IK weights above; a point or grab blend raises
            // them to 1.
            SetLimitEnforecment(0);

            // The instance is created without a parent and then attached to the hand, where it
            // takes the prefab's localPosition as its offset.
            interactionVisualsInstance = Instantiate(interactionVisuals);
            interactionVisualsInstance.transform.SetParent(hand);
            interactionVisualsInstance.transform.localPosition = interactionVisuals.transform.localPosition;
            beam = interactionVisualsInstance.GetComponentInChildren<InteractionBeam>();
            beam.target = desktopIkTarget;
            // Stays hidden until a point or grab blend shows it.
            interactionVisualsInstance.SetActive(false);

            // Applies the current networked flight flag, so an avatar that loads while its owner
            // is already flying shows the flight look at once.
            InitFlighMode();

            // Remote avatars stop here; only the local player binds its IK target to the
            // controller and hooks the target's events.
            if (localCharacterController == null || !spacesAvatarSyncFusion.isLocalPlayer())
                return;

            DesktopAvatarIKTarget ikTarget = desktopIkTarget.GetComponent<DesktopAvatarIKTarget>();
            ikTarget.targetToFollow = localCharacterController.GetComponentInChildren<SYLERIX_Controller>().transform;
            ikTarget.controller = ikTarget.targetToFollow.GetComponent<SYLERIX_Controller>();
            // targetLost, targetAcquired and targetGrabbed map to reset, point and grab; those
            // methods write PlayerIkRef, whose change callback runs the matching method through
            // ApplyIkToAvatar.
            ikTarget.targetLost += ResetIKTarget;
            ikTarget.targetAcquired += EnablePointIK;
            ikTarget.targetGrabbed += EnableGrabIK;
        }

        void InitFlighMode()
        {
            SwitchFlightMode(isFlightMode);
        }

        private static void CopySplineLimitData(RotationLimitSpline newLimits, RotationLimitSpline referenceLimits)
        {
            newLimits.spline = referenceLimits.spline;
            newLimits.twistLimit = referenceLimits.twistLimit;
            newLimits.axis = referenceLimits.axis;
            newLimits.defaultLocalRotation = referenceLimits.defaultLocalRotation;
            newLimits.enabled = referenceLimits.enabled;
        }

        /// <summary>
        /// Sets one strength on all four enforcers, which exist only after setup.
        /// </summary>
        void SetLimitEnforecment(float strength)
        {
            shoulderLimitEnforcer.limitStrength = strength;
            armLimitEnforcer.limitStrength = strength;
            foreArmLimitEnforcer.limitStrength = strength;
            handLimitEnforcer.limitStrength = strength;
        }

        /// <summary>
        /// Blends the weights and limit strength down to zero and hides the visuals. Each blend
        /// starts from the live values, so switching in the middle of a blend carries on from where
        /// the arm is instead of jumping.
        /// </summary>
        void ResetIKTarget()
        {
            if (armIK == null)
                return;

            if (switchTargetRoutine != null)
                StopCoroutine(switchTargetRoutine);

            switchTargetRoutine = StartCoroutine(SwitchTargetRoutine(armIK.solver.IKPositionWeight, 
                                                                        armIK.solver.IKRotationWeight, 
                                                                        0f,
                                                                        0f,
                                                                        shoulderLimitEnforcer.limitStrength,
                                                                        0f,
                                                                        false,
                                                                        false));
            // Written after the blend has started; the point and grab methods follow the same
            // order.
            PlayerIkRef.IsPointing = false;
            PlayerIkRef.IsGrabbing = false;
        }

        /// <summary>
        /// Blends to 0.9 position and rotation weight and full limit strength, then shows the beam
        /// with SetColor(false).
        /// </summary>
        void EnablePointIK()
        {
            if (armIK == null)
                return;

            if (switchTargetRoutine != null)
                StopCoroutine(switchTargetRoutine);

            switchTargetRoutine = StartCoroutine(SwitchTargetRoutine(armIK.solver.IKPositionWeight, 
                                                                        armIK.solver.IKRotationWeight, 
                                                                        0.9f,
                                                                        0.9f,
                                                                        shoulderLimitEnforcer.limitStrength,
                                                                        1f,
                                                                        true,
                                                                        false));
            PlayerIkRef.IsPointing = true;
            PlayerIkRef.IsGrabbing = false;
        }

        /// <summary>
        /// Same as EnablePointIK but blends to full weight 1 and colours the beam with
        /// SetColor(true).
        /// </summary>
        void EnableGrabIK()
        {
            if (armIK == null)
                return;

            if (switchTargetRoutine != null)
                StopCoroutine(switchTargetRoutine);

            switchTargetRoutine = StartCoroutine(SwitchTargetRoutine(armIK.solver.IKPositionWeight, 
                                                                        armIK.solver.IKRotationWeight, 
                                                                        1f, 
                                                                        1f, 
                                                                        shoulderLimitEnforcer.limitStrength,
                                                                        1f,
                                                                        true,
                                                                        true));
            PlayerIkRef.IsPointing = false;
            PlayerIkRef.IsGrabbing = true;
        }

        /// <summary>
        /// Waits 0.1 s, sets the visuals' visibility, then eases both weights and the limit
        /// strength over 0.5 s with SmoothStep. Example: at time 0.25 the fraction is 0.5, so a
        /// blend from 0 to 0.9 gives 0.45. The last step can push time past 0.5, and SmoothStep
        /// clamps the fraction, so the end values are reached exactly.
        /// </summary>
        IEnumerator SwitchTargetRoutine(float startPosWeight, float startRotWeight, float endPosWeight, float endRotWeight, float limitStart, float limitEnd, bool visuals, bool isGrabbed)
        {
            float maxTime = 0.5f;
            float time = 0;

            yield return new WaitForSeconds(0.1f);

            interactionVisualsInstance.SetActive(visuals);

            if (visuals)
            {
                beam.SetColor(isGrabbed);
            }

            while (time < maxTime)
            {
                time += Time.deltaTime;

                armIK.solver.IKPositionWeight = Mathf.SmoothStep(startPosWeight, endPosWeight, time / maxTime);
                armIK.solver.IKRotationWeight = Mathf.SmoothStep(startRotWeight, endRotWeight, time / maxTime);
                SetLimitEnforecment(Mathf.SmoothStep(limitStart, limitEnd, time / maxTime));
                yield return null;
            }

            // Clearing the handle tells the next mode switch that there is nothing to stop.
            switchTargetRoutine = null;
        }

        /// <summary>
        /// Fills the networked animation struct from the character and player controllers, applies
        /// it to the local animator directly, and in flight mode moves the rig to the main camera.
        /// </summary>
        void MovementEvaluation()
        {
            if (localCharacterController == null || !spacesAvatarSyncFusion.isLocalPlayer())
                return;

            // Only SpatialComputing mode shares the desktop IK target pose; in other modes the
            // last pose sent stays in place.
            if (Singleton<GamemodeManager>.Instance.gameMode == GameMode.SpatialComputing) {
                PlayerIkVectorsRef.TargetPosition = desktopIkTarget.position;
                PlayerIkVectorsRef.TargetRotation =	desktopIkTarget.rotation;
            }

            // Moving in SpatialComputing mode sets the full locomotion flags; in every other case
            // the avatar is kept idle, and only jump, fall and crouch follow the controller while
            // Horizontal and Vertical keep their last values.
            if (Singleton<GamemodeManager>.Instance.gameMode == GameMode.SpatialComputing && spacesPlayerController.IsMoving) {
                // Vertical speed above 5 counts as jumping and below -10 as falling; a value in
                // between clears both, so -7 is neither.
                if (localCharacterController.velocity.y > 5f) {
                    PlayerAnimationRef.IsJumping = true;
                }
                else {
                    PlayerAnimationRef.IsJumping = false;
                }

                if (localCharacterController.velocity.y < -10f) {
                    PlayerAnimationRef.IsFalling = true;
                }
                else {
                    PlayerAnimationRef.IsFalling = false;
                }

                // A crouched move sets only IsCrouching, and a sprint sets IsRunning without
                // IsWalking; IsIdle is always false here because IsMoving was required to enter
                // this branch.
                PlayerAnimationRef.IsWalking = !spacesPlayerController.IsSprinting && !spacesPlayerController.IsCrouching;
                PlayerAnimationRef.IsRunning = spacesPlayerController.IsSprinting;
                PlayerAnimationRef.IsIdle = !spacesPlayerController.IsMoving;
                PlayerAnimationRef.IsCrouching = spacesPlayerController.IsCrouching;
                PlayerAnimationRef.Horizontal = spacesPlayerController.MotionInput.x;
                PlayerAnimationRef.Vertical = spacesPlayerController.MotionInput.y;
            }
            else
            {

                if (localCharacterController.velocity.y > 5f) {
                    PlayerAnimationRef.IsJumping = true;
                }
                else {
                    PlayerAnimationRef.IsJumping = false;
                }

                if (localCharacterController.velocity.y < -10f) {
                    PlayerAnimationRef.IsFalling = true;
                }
                else {
                    PlayerAnimationRef.IsFalling = false;
                }

                PlayerAnimationRef.IsWalking = false;
                PlayerAnimationRef.IsRunning = false;
                PlayerAnimationRef.IsIdle = true;

                if (spacesPlayerController.IsCrouching){
                    PlayerAnimationRef.IsCrouching = true;
                }
                else{
                    PlayerAnimationRef.IsCrouching = false;
                }
            }

            // The local animator is set here directly instead of waiting for the change callback.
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

            // In flight mode the whole rig under this object's parent is placed at the main camera
            // each frame, so the floating head follows the view.
            if (isFlightMode)
            {
                transform.parent.position = Camera.main.transform.position;
                transform.parent.rotation = Camera.main.transform.rotation;
            }
        }

        /// <summary>
        /// Change callback for PlayerAnimationRef that applies the same eight parameters
        /// MovementEvaluation sets locally.
        /// </summary>
        protected static void ApplyMovementToAnimation(Changed<RPM_Avatar2DAnimationController> changed)
        {
            // method might be called before the animator is set up. Return when this happens. 
            if (changed.Behaviour.animator == null) return;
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
        /// Turns the networked flags back into a blend: pointing wins over grabbing, and neither
        /// means reset. Each call restarts the blend from the current weights.
        /// </summary>
        protected static void ApplyIkToAvatar(Changed<RPM_Avatar2DAnimationController> changed) 
        {
            if (changed.Behaviour.armIK == null)
                return;

            if (changed.Behaviour.PlayerIkRef.IsPointing)
                changed.Behaviour.EnablePointIK();
            else if (changed.Behaviour.PlayerIkRef.IsGrabbing)
                changed.Behaviour.EnableGrabIK();
            else
                changed.Behaviour.ResetIKTarget();
        }

        /// <summary>
        /// Moves this peer's desktop IK target to the shared pose; the beam's target is this same
        /// transform, so the beam aims where the owner aims.
        /// </summary>
        protected static void UpdateIkVectors(Changed<RPM_Avatar2DAnimationController> changed) 
        {
            if(changed.Behaviour.desktopIkTarget == null)
                return;

            changed.Behaviour.desktopIkTarget.position = changed.Behaviour.PlayerIkVectorsRef.TargetPosition;
            changed.Behaviour.desktopIkTarget.rotation = changed.Behaviour.PlayerIkVectorsRef.TargetRotation;
        }

        /// <summary>
        /// One field for each animator parameter constant, written in MovementEvaluation and read
        /// in ApplyMovementToAnimation.
        /// </summary>
        public struct PlayerAnimationNetworkStruct : INetworkStruct
        {
            public bool IsIdle { get; set; }
            public bool IsWalking { get; set; }
            public bool IsCrouching { get; set; }
            public bool IsRunning { get; set; }
            public bool IsJumping { get; set; }
            public bool IsFalling { get; set; }
            public float Horizontal { get; set; }
            public float Vertical { get; set; }
        }

        public struct PlayerIkNetworkStruct : INetworkStruct
        {
            public bool IsPointing { get; set; }
            public bool IsGrabbing { get; set; }
        }

        public struct PlayerIkVectorsNetworkStruct : INetworkStruct
        {
            public Vector3 TargetPosition { get; set; }
            public Quaternion TargetRotation { get; set; }
        }

    }
}
