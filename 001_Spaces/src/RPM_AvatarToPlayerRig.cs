using System;
using Fusion;
using ReadyPlayerMe.Core;
using UnityEngine;
using RootMotion.FinalIK;
using Pritatec;
using Spaces;
using Object = UnityEngine.Object;
using UnityEngine.Scripting;

/// <summary>
/// Binds a loaded avatar to this player's rig. Half-body avatars hang from the head and stop there;
/// full-body avatars get VR or desktop control, head-anchored labels and a blendshape controller.
/// </summary>
public class RPM_AvatarToPlayerRig : NetworkBehaviour
{
    [SerializeField]
    SpacesAvatarSyncFusion spacesAvatarSyncFusion;
    [SerializeField]
    Transform head;
    [SerializeField]
    Transform leftNetworkHand;
    [SerializeField]
    Transform rightNetworkHand;
    [SerializeField]
    Transform prefabRoot;
    [SerializeField]
    Transform avatarInfoCollider;
    [SerializeField]
    Transform avatarInfoLabel;
    [SerializeField]
    Transform voiceVisualizer;
    [SerializeField]
    Transform speaker;

    [SerializeField]
    Vector3 avatarInfoColliderToRigOffset = Vector3.zero;
    [SerializeField]
    Vector3 avatarInfoLabelToHeadOffset = Vector3.zero;
    [SerializeField]
    Vector3 voiceVisualizerToHeadOffset = Vector3.zero;

    [SerializeField]
    private JointOffsets leftHandJointOffsets;
    [SerializeField]
    private JointOffsets rightHandJointOffsets;

    private TransferJointRotation leftHandTransfer;
    private TransferJointRotation rightHandTransfer;

    private ChangeVisibilityOnDistance leftVRHandVisibility;
    private ChangeVisibilityOnDistance rightVRHandVisibility;

    private LoadRPMAvatarIK avatarIK;

    GameObject avatarGO;
    
    public GameObject AvatarGO { get => avatarGO; private set => avatarGO = value; }
    /// <summary>
    /// Networked scale so remote copies show the avatar at the size the owning player computed.
    /// Starts at one, so a copy that never receives a change keeps the unscaled size.
    /// </summary>
    [Networked(OnChanged = nameof(OnAvatarScaleChanged))] private Vector3 AvatarScale { get; set; } = Vector3.one;

    private CompletionEventArgs args;

    /// <summary>
    /// Looked up lazily and cached. Reading it before an avatar is assigned throws, because
    /// AvatarGO is still null.
    /// </summary>
    public Transform HeadTop_End
    {
        get
        {
            if (_HeadTop_End == null)
            {
                _HeadTop_End = AvatarGO.transform.FindChildRecursive("HeadTop_End");
            }
            return _HeadTop_End;
        }
    }

    private Transform _HeadTop_End;
    
    public Vector3 avatarInFoLableToHeadOffset
    {
        get { return avatarInfoLabelToHeadOffset; }
    }

    /// <summary>
    /// Do all nessessary chained action upon RPM avatar full initialization
    /// </summary>
    /// <param name="args"></param>
    public void ChainAvatarToPlayerRig(CompletionEventArgs args)
    {
        // Stored before anything else because the placement and setup helpers read avatarGO and
        // args instead of parameters.
        AvatarGO = args.Avatar;
        this.args = args;

        // RPM Halfbody
        if (args.Metadata.BodyType == BodyType.HalfBody)
        {
            PlaceHalfbodyAvatarOntoHeadTransform();

            // Half body avatars need their hands removed, because they have block shapes displayed in their stump
            ReduceHandsToZero();

            // Half-body avatars skip VR, desktop, label and blendshape setup entirely.
            return;
        }
        // RPM Wholbody
        else
        {
            PlaceFullbodyAvatarOntoGround();
        }

        if (spacesAvatarSyncFusion.PlayerInfoRef.UsesVR)
        {
            SetupVR(args);
        }
        else
        {
            SetupDesktop(args);
        }

        SetupVoiceVisualizerAndAvatarInfo(args.Avatar.transform);

        SetupBlendShapesController(args.Avatar);
    }

    /// <summary>
    /// When avatar object leaves the network, activeAvatarGameObject is destroyed in Fusion,
    /// but avatarInfo and voiceVisualizer GameObjects also need to be destroyed.
    /// This method moves those elements out of the avatar back under the prefab root.
    /// </summary>
    public void DisconnectAvatar()
    {
        // Each element returns to the prefab root at local zero so it survives when the avatar
        // hierarchy is destroyed. Rotation is reset only for the voice visualizer.
        avatarInfoCollider.SetParent(prefabRoot);
        avatarInfoCollider.transform.localPosition = Vector3.zero;

        avatarInfoLabel.SetParent(prefabRoot);
        avatarInfoLabel.transform.localPosition = Vector3.zero;

        voiceVisualizer.SetParent(prefabRoot);
        voiceVisualizer.transform.localPosition = Vector3.zero;
        voiceVisualizer.transform.localRotation = Quaternion.identity;

        speaker.SetParent(prefabRoot);
        speaker.transform.localPosition = Vector3.zero;
    }

    private void PlaceHalfbodyAvatarOntoHeadTransform()
    {
        avatarGO.transform.SetParent(head, false);
        // Fixed offset below and slightly behind the head anchor, in the head's local space,
        // because SetParent keeps local values here.
        avatarGO.transform.localPosition = new Vector3(0, -0.67f, -0.1f);
    }

    private void PlaceFullbodyAvatarOntoGround()
    {
        // SetParent with false keeps local values, so the position is zeroed explicitly to put the
        // feet at the rig root.
        avatarGO.transform.SetParent(prefabRoot, false);
        avatarGO.transform.localPosition = Vector3.zero;
    }

    /// <summary>
    /// Set up the components and references needed for VR avatar management
    /// </summary>
    private void SetupVR(CompletionEventArgs args)
    {
        avatarIK = GetComponent<LoadRPMAvatarIK>();
        // Both branches below assign the hand anchors. If no ControllerOffset for a hand exists in
        // the scene, that anchor keeps its previous value.
        avatarIK.centerEyeAnchor = head;

        // Setting up hand positions and constraints is done differently based on 
        // whether the avatar object is the local player or a network avatar
        if (Object.HasInputAuthority)
        {
            // If local VR player, follow local VR controllers
            ControllerOffset[] controllerOffsets = FindObjectsOfType<ControllerOffset>();
            for (int i = 0; i < controllerOffsets.Length; i++)
            {
                if (controllerOffsets[i].hand == ControllerOffset.Hand.Left)
                {
                    avatarIK.leftHandAnchor = controllerOffsets[i].handAnchor;
                }
                else if (controllerOffsets[i].hand == ControllerOffset.Hand.Right)
                {
                    avatarIK.rightHandAnchor = controllerOffsets[i].handAnchor;
                }
            }
        }
        else
        {
            // If remote player, get hand positions from Network
            avatarIK.leftHandAnchor = leftNetworkHand;
            avatarIK.rightHandAnchor = rightNetworkHand;
        }

        // Set up IK system
        if (Object.HasInputAuthority)
        {
            // Set avatar scale based on local user's scaling status
            avatarIK.Setup_VRIK(args.Avatar, LocalPlayer.LocalUserBodyHeight);

            // Captures the scale Setup_VRIK chose for the owner so the networked property carries
            // it to other clients.
            AvatarScale = AvatarGO.transform.localScale;

            // Hides the owner's own head, presumably so it does not block the first-person view;
            // the scale is zero rather than the object being disabled.
            AvatarGO.GetComponent<RPM_AvatarRigReferences>().GetHead.localScale = Vector3.zero;

            // RescaleAvatar overwrites the root scale and publishes AvatarScale again, so the
            // assignment above is superseded when the root is the avatar object.
            RescaleAvatar();
        }
        else
        {
            Debug.Log($"ASD: Avatar = {args.Avatar.name} and avatar scale: {AvatarScale}");

            // Do not scale other user's avatars depending on local player's body height
            avatarIK.Setup_VRIK(args.Avatar, 0);

            // Applies whatever scale has been replicated so far. Later changes arrive through
            // OnAvatarScaleChanged.
            SetAvatarScale(AvatarScale);
        }

        SetupJointRotationTransferForHands(args.Avatar);

        SetupHandVisibilityManagement();
    }

    private void SetAvatarScale(Vector3 avatarScale)
    {
        // The change callback can fire before any avatar is loaded, so a missing avatar is ignored
        // rather than failing.
        if (AvatarGO != null)
        {
            AvatarGO.transform.localScale = avatarScale;
        }
    }

    /// <summary>
    /// Fusion invokes this by name via reflection; Preserve keeps code stripping from removing it.
    /// </summary>
    [Preserve]
    protected static void OnAvatarScaleChanged(Changed<RPM_AvatarToPlayerRig> changed)
    {
        changed.Behaviour.SetAvatarScale(changed.Behaviour.AvatarScale);
    }

    private void SetupJointRotationTransferForHands(GameObject avatar)
    {
        // Removes old transfer objects so calling setup again does not stack duplicate drivers.
        if (leftHandTransfer != null) Destroy(leftHandTransfer.gameObject);
        if (rightHandTransfer != null) Destroy(rightHandTransfer.gameObject);

        leftHandTransfer = new GameObject("Left Hand Joint Transfer").AddComponent<TransferJointRotation>();
        leftHandTransfer.transform.SetParent(this.transform);
        leftHandTransfer.source = leftNetworkHand;
        leftHandTransfer.target = avatar.transform;
        leftHandTransfer.jointOffsets = leftHandJointOffsets;

        rightHandTransfer = new GameObject("Right Hand Joint Transfer").AddComponent<TransferJointRotation>();
        rightHandTransfer.transform.SetParent(this.transform);
        rightHandTransfer.source = rightNetworkHand;
        rightHandTransfer.target = avatar.transform;
        rightHandTransfer.jointOffsets = rightHandJointOffsets;
    }

    private void SetupHandVisibilityManagement()
    {
        // Only the owner's avatar gets distance-based hand visibility; remote copies instead hide
        // the networked hand meshes.
        if (Object.HasInputAuthority)
        {
            // Tear down old components if STV left the scene
            if (leftVRHandVisibility != null) Destroy(leftVRHandVisibility.gameObject);
            if (rightVRHandVisibility != null) Destroy(rightVRHandVisibility.gameObject);

            leftVRHandVisibility = new GameObject("Left VR Hand Visibility Manager").AddComponent<ChangeVisibilityOnDistance>();
            leftVRHandVisibility.transform.SetParent(this.transform);
            leftVRHandVisibility.vrHand = leftNetworkHand;
            leftVRHandVisibility.avatarHand = AvatarGO.GetComponent<RPM_AvatarRigReferences>().GetLeftHand;

            rightVRHandVisibility = new GameObject("Right VR Hand Visibility Manager").AddComponent<ChangeVisibilityOnDistance>();
            rightVRHandVisibility.transform.SetParent(this.transform);
            rightVRHandVisibility.vrHand = rightNetworkHand;
            rightVRHandVisibility.avatarHand = AvatarGO.GetComponent<RPM_AvatarRigReferences>().GetRightHand;
        }
        else
        {
            // Hide Oculus-rendered controllers from other players
            leftNetworkHand.GetComponentInChildren<SkinnedMeshRenderer>().enabled = false;
            rightNetworkHand.GetComponentInChildren<SkinnedMeshRenderer>().enabled = false;
        }
    }

    [ContextMenu("Rescale Avatar")]
    public void RescaleAvatar()
    {
        var vrik = avatarGO.GetComponent<VRIK>();

        if (args.Metadata.OutfitGender == OutfitGender.Masculine)
        {
            // Scale equals the user's height over a reference height, e.g. a 1.87 height over 1.7
            // gives 1.1. The feminine branch uses 1.6, so 1.76 also gives 1.1.
            vrik.references.root.localScale = Vector3.one * (LocalPlayer.LocalUserBodyHeight / 1.7f);
        }
        else
        {
            vrik.references.root.localScale = Vector3.one * (LocalPlayer.LocalUserBodyHeight / 1.6f);
        }

        // Set local player avatar scale across the entire scene
        if (Object.HasInputAuthority)
        {
            // Only the input-authority client may write the networked property.
            AvatarScale = AvatarGO.transform.localScale;
        }
    }

    private void SetupDesktop(CompletionEventArgs args)
    {
        // Avatar animator for desktop control and camera
        RPM_Avatar2DAnimationController avatar2DAnimController = GetComponent<RPM_Avatar2DAnimationController>();
        avatar2DAnimController.Setup2DAnimationControl(args);
        avatar2DAnimController.SetAvatarMode();

        // Hide/show the original mesh by toggling the renderer
        if (Object.HasInputAuthority)
        {
            // The owner's mesh is shown only outside first-person view.
            GetComponent<RPM_AvatarManager>().ShowAvatar(PlayerViewChanger.Instance.IsFirstPersonView == false); 
        }
    }

    private void SetupVoiceVisualizerAndAvatarInfo(Transform avatarBaseTransform)
    {
        // Hide avatar info objects when local player avatar is setup
        if (Object.HasInputAuthority)
        {
            // The owner never sees their own label or collider, so remote-only anchoring below is
            // skipped.
            avatarInfoCollider.gameObject.SetActive(false);
            avatarInfoLabel.gameObject.SetActive(false);

            return;
        }

        // Get Rig head joint from avatar GO
        Transform avatarHead = avatarBaseTransform.FindChildRecursive("Head");

        if (avatarHead != null)
        {
            avatarInfoCollider.SetParent(avatarHead);
            avatarInfoCollider.localPosition = avatarInfoColliderToRigOffset;
            avatarInfoCollider.localRotation = Quaternion.identity;
        }
        else
        {
            // Without a "Head" joint the collider stays on the prefab root and keeps its current
            // local position.
            avatarInfoCollider.SetParent(prefabRoot);
        }

        // Fullbody VRIK avatars also have "HeadTop_End", finding it with recursion
        Transform headTopEnd = avatarBaseTransform.FindChildRecursive("HeadTop_End");
        Debug.Log($"Head: {headTopEnd != null} and name: {(headTopEnd != null ? headTopEnd.name : "null")}");
        if (headTopEnd != null)
        {
            avatarInfoLabel.SetParent(headTopEnd);
            avatarInfoLabel.localPosition = avatarInfoLabelToHeadOffset;
        }
        else
        {
            avatarInfoLabel.SetParent(prefabRoot);
            // With no head-top joint both offsets are summed from the prefab root, e.g. (0,1.6,0)
            // plus (0,0.3,0) gives (0,1.9,0).
            avatarInfoLabel.localPosition = avatarInfoLabelToHeadOffset + avatarInfoColliderToRigOffset;
        }

        // Voice Visualizer fx need to be configured for remote avatars, which don't automatically get a speaker
        // and which don't have a transform to parent the effect to.
        if (avatarHead != null)
        {
            voiceVisualizer.SetParent(avatarHead);
            voiceVisualizer.localPosition = voiceVisualizerToHeadOffset;
            voiceVisualizer.localRotation = Quaternion.identity;

            speaker.SetParent(avatarHead);
            speaker.localPosition = voiceVisualizerToHeadOffset;
            speaker.localRotation = Quaternion.identity;
        }
    }

    /// <summary>
    /// This component is needed to drive blendshape control for both VR and Desktop RPM avatars
    /// </summary>
    /// <param name="avatar"></param>
    private void SetupBlendShapesController(GameObject avatar)
    {
        SkinnedMeshRenderer avatarSkinnedMeshRenderer = avatar.GetComponentInChildren<SkinnedMeshRenderer>();
        if (avatarSkinnedMeshRenderer)
        {
            // Added on every call, so repeating setup on the same avatar adds another controller.
            RPM_BlendShapeController bsController = avatar.AddComponent<RPM_BlendShapeController>();
            bsController.Setup(avatarSkinnedMeshRenderer);
        }
        else
        {
            Debug.LogError("RPM Avatar has no SkinnedMeshRenderer for Blendshapes.");
        }
    }

    /// <summary>
    /// Halfbody avatars show block shapes in their hand stumps, so their hands are scaled to zero.
    /// </summary>
    private void ReduceHandsToZero()
    {
        avatarGO.GetComponent<RPM_AvatarRigReferences>().GetRightHand.localScale = Vector3.zero;
        avatarGO.GetComponent<RPM_AvatarRigReferences>().GetLeftHand.localScale = Vector3.zero;
    }
}
