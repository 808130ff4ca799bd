/*
 * Extends the avatar loader so each loaded avatar is posed by a VRIK solver that follows a head
 * anchor and two hand anchors. The override first runs the base naming and placement, then
 * disables the Animator, adds and configures VRIK, and calibrates it with targetSize. It then
 * scales the arms and hands, sets the limb stretch curves and adds a TwistRelaxer for both
 * forearms. Setup_VRIK runs the same steps for an avatar loaded elsewhere. Update watches the head
 * anchor and resets the solver after a sudden jump.
 */
using UnityEngine;
using RootMotion.FinalIK;

public class LoadRPMAvatarIK : LoadRPMAvatar
{

    public Avatar animatorAvatar;

    [Space]
    [Tooltip("Fixed scale of the avatar.")]
    public float fixedScale = 0.013f;

    [Tooltip("Scale of upper arm bones.")]
    public float armScale = 1f;

    [Tooltip("Hand bone scale.")]
    public float handScale = 0.9f;



    [Header("VRIK Calibration")]
    public Transform centerEyeAnchor;
    public Vector3 headAnchorPositionOffset;
    public Vector2 headAnchorRotationOffset;

    [Space]
    public Transform leftHandAnchor;
    public Transform rightHandAnchor;

    public Vector3 handAnchorPositionOffset;
    public Vector3 handAnchorRotationOffset;


    VRIK ik;

    public void Setup_VRIK(GameObject avatar, float targetSize = .0f)
    {
        AvatarLoadedCallback(avatar, targetSize);
    }

    protected override void AvatarLoadedCallback(GameObject avatar, float targetSize = .0f)
    {
        base.AvatarLoadedCallback(avatar, targetSize);

        var animator = avatar.GetComponentInChildren<Animator>();
        // The avatar must contain an Animator, or this line throws. It is disabled and VRIK is
        // added to its GameObject.
        animator.enabled = false;

        ik = animator.gameObject.AddComponent<VRIK>();
        ik.AutoDetectReferences();
        ik.references.neck = null;

        // Setup legs
        var veryLittleAngle = Quaternion.Euler(-1, 0, 0);
        // Turns each calf by one degree about its local X axis before calibration.
        ik.references.leftCalf.localRotation = veryLittleAngle;
        ik.references.rightCalf.localRotation = veryLittleAngle;

        // Setup arms
        ik.solver.leftArm.wristToPalmAxis = Vector3.up;
        ik.solver.leftArm.palmToThumbAxis = Vector3.right;
        ik.solver.rightArm.wristToPalmAxis = Vector3.up;
        // The right thumb axis is the negative of the left one, so the two hands mirror each
        // other.
        ik.solver.rightArm.palmToThumbAxis = -Vector3.right;

        // Disable plantFeet
        ik.solver.plantFeet = false;

        // Spine
        ik.solver.spine.headClampWeight = 0.3f;
        ik.solver.spine.maintainPelvisPosition = 0.2f;
        ik.solver.spine.bodyPosStiffness = 0.1f;
        ik.solver.spine.bodyRotStiffness = 0f;
        ik.solver.spine.neckStiffness = 0.1f;

        VRIKCalibrator.Calibrate(ik, centerEyeAnchor, leftHandAnchor, rightHandAnchor,
                headAnchorPositionOffset, headAnchorRotationOffset,
                handAnchorPositionOffset, handAnchorRotationOffset,
                targetSize);

        // Set arm and hand scale
        var armLocalScale = Vector3.one * armScale;
        ik.references.leftUpperArm.localScale = armLocalScale;
        ik.references.rightUpperArm.localScale = armLocalScale;
        var handLocalScale = Vector3.one * handScale;
        ik.references.leftHand.localScale = handLocalScale;
        ik.references.rightHand.localScale = handLocalScale;

        // Set SkinnedMeshRenderer update mode
        foreach (var skinnedMeshRenderer in avatar.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            // The renderers keep skinning and updating their bounds even when Unity considers them
            // offscreen.
            skinnedMeshRenderer.updateWhenOffscreen = true;
        }

        // Limbs stretch
        var legStretchCurve = MakeStretchCurve(legStretchRest, legStretchMax);
        ik.solver.leftLeg.stretchCurve = legStretchCurve;
        ik.solver.rightLeg.stretchCurve = legStretchCurve;

        var armStretchCurve = MakeStretchCurve(armStretchRest, armStretchMax);
        ik.solver.leftArm.stretchCurve = armStretchCurve;
        ik.solver.rightArm.stretchCurve = armStretchCurve;


        TwistRelaxer twistRelaxer = ik.gameObject.AddComponent<TwistRelaxer>();
        twistRelaxer.ik = ik;

        // Add twist solvers
        twistRelaxer.twistSolvers = new TwistSolver[2];

        twistRelaxer.twistSolvers[0] = MakeTwistSolver(ik.references.leftForearm, ik.references.leftUpperArm, ik.references.leftHand);
        twistRelaxer.twistSolvers[1] = MakeTwistSolver(ik.references.rightForearm, ik.references.rightUpperArm, ik.references.rightHand);

        // Initiate runs only after MakeTwistSolver has assigned the transform, parent and child,
        // and these must already exist.
        foreach (TwistSolver s in twistRelaxer.twistSolvers)
        {
            s.Initiate();
        }
        ik.solver.locomotion.footDistance = 0.1f;
        ik.solver.locomotion.stepThreshold = 0.13f;
        ik.solver.locomotion.offset = new Vector3(0, 0f, -0.05f);
    }

    TwistSolver MakeTwistSolver(Transform transform, Transform parent, Transform child)
    {
        TwistSolver twistSolver = new TwistSolver();
        twistSolver.transform = transform;
        twistSolver.parent = parent;
        twistSolver.children = new Transform[1] { child };
        return twistSolver;
    }

    AnimationCurve MakeStretchCurve(float restStretch, float maxStretch)
    {
        // Maps 0 to 0, 1 (target at limb length) to restStretch and 1.3 to maxStretch. With the
        // arm defaults, 1 gives 0.05 and 1.3 gives 0.25.
        return new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, restStretch), new Keyframe(1.3f, maxStretch));
    }

    [Header("Limb Stretching")]
    [Tooltip("Stretch arms by this value when target is at arm's length.")]
    public float armStretchRest = 0.05f;
    [Tooltip("Maximum arm stretch")]
    public float armStretchMax = 0.25f;

    [Tooltip("Stretch legs by this value when target is at leg's length.")]
    public float legStretchRest = 0.05f;
    [Tooltip("Maximum leg stretch")]
    public float legStretchMax = 0.2f;


    private Vector3 lastHeadPosition;
    public void Update()
    {
        if (centerEyeAnchor != null)
        {
            // The squared distance avoids a square root, and the threshold of 1 means a move of
            // more than one unit in a single frame. For example, a move of (0.6, 0, 0.9) gives
            // 0.36 + 0.81 = 1.17, which triggers a reset. lastHeadPosition starts at the origin,
            // so the first frame can also reset, and the null check covers the time before VRIK
            // exists.
            if (Vector3.SqrMagnitude(centerEyeAnchor.position - lastHeadPosition) > 1f)
            {
                Debug.Log("Teleport detected! Reset solver.");
                if (ik != null && ik.solver != null)
                    ik.solver.Reset();
            }
            lastHeadPosition = centerEyeAnchor.position;
        }
    }
}
