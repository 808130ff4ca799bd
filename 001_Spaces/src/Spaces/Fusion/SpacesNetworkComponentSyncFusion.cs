/*
 * Mirrors the state of seven kinds of interactive component (transform, rotatable, snap field,
 * quiz, flip switch, pressable, kinematic pullable) across a Fusion session, with one replicated
 * struct per kind. The peer with state authority calls LocalToNetwork to copy each component's
 * current values into its struct. Fusion replicates the structs and fires one change callback per
 * struct. Peers without authority answer those callbacks by writing the struct's values into the
 * matching component's target fields and, for some kinds, telling that component to apply them.
 * Each kind is looked up with FirstOfTypeOrDefault, so a missing kind is skipped on both paths.
 */
using Melritec.Spaces;
using UnityEngine;
using UnityEngine.Scripting;
using Fusion;

namespace Spaces.Fusion
{
    public class SpacesNetworkComponentSyncFusion : SpacesNetworkSyncFusion<SpacesNetworkComponent>
    {
        /// <summary>
        /// Components this syncer serves; ConnectTo treats a non-empty array as proof that a
        /// connection has already been made.
        /// </summary>
        [SerializeField] private SpacesNetworkComponent[] spacesNetworkComponents;

        protected override SpacesNetworkComponent[] spacesNetworkSyncObjects => spacesNetworkComponents;

        /// <summary>
        /// Binds this syncer to an identity once; a second call finds the array already filled,
        /// logs an error and returns without changing anything. After the base connection, a peer
        /// without state authority has its transform component initialize itself if needed, because
        /// on that peer the component is only ever fed replicated values.
        /// </summary>
        public override void ConnectTo(SpacesNetworkIdentity spacesNetworkIdentity)
        {
            if (spacesNetworkComponents != null && spacesNetworkComponents.Length > 0)
            {
                Debug.LogError("SpacesNetworkComponentSyncFusion is already connected!", this);
                return;
            }

            base.ConnectTo(spacesNetworkIdentity);

            var spacesNetworkTransform = FirstOfTypeOrDefault<SpacesNetworkTransform>();
            if (!HasStateAuthority && spacesNetworkTransform != null)
            {
                spacesNetworkTransform.InitializeIfNecessary();
            }
        }

        /// <summary>
        /// Each struct is replicated by Fusion and names a static callback that Fusion invokes when
        /// the value changes. In this class only the LocalToNetwork methods below write these
        /// structs, and each of them first checks for state authority.
        /// </summary>
        [Networked(OnChanged = nameof(OnNetworkTransformChanged))][field: SerializeField] private NetworkTransformStruct networkTransformSync { get; set; }
        [Networked(OnChanged = nameof(OnNetworkRotatableChanged))][field: SerializeField] private NetworkRotatableStruct networkRotatableSync { get; set; }
        [Networked(OnChanged = nameof(OnNetworkSnapFieldChanged))][field: SerializeField] private NetworkSnapFieldStruct networkSnapFieldSync { get; set; }
        [Networked(OnChanged = nameof(OnNetworkQuizChanged))][field: SerializeField] private NetworkQuizStruct networkQuizSync { get; set; }
        [Networked(OnChanged = nameof(OnNetworkFlipSwitchChanged))][field: SerializeField] private NetworkFlipSwitchStruct networkFlipSwitchSync { get; set; }
        [Networked(OnChanged = nameof(OnNetworkPressableChanged))][field: SerializeField] private NetworkPressableStruct networkPressableSync { get; set; }
        [Networked(OnChanged = nameof(OnNetworkKinematicPullableChanged))][field: SerializeField] private NetworkKinematicPullableStruct networkKinematicPullableSync { get; set; }

        /// <summary>
        /// [Preserve] stops Unity's code stripping from removing these static callbacks, which are
        /// referenced only by name through the Networked attributes. Each callback skips the state
        /// authority, whose components already hold the values it wrote, and on other peers applies
        /// only the one struct that changed.
        /// </summary>
        [Preserve]
        public static void OnNetworkTransformChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if (!changed.Behaviour.HasStateAuthority)
            {
                changed.Behaviour.TransformNetworkToLocal();
            }
        }

        [Preserve]
        public static void OnNetworkRotatableChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if (!changed.Behaviour.HasStateAuthority)
            {
                changed.Behaviour.RotatableNetworkToLocal();
            }
        }

        [Preserve]
        public static void OnNetworkSnapFieldChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if (!changed.Behaviour.HasStateAuthority)
            {
                changed.Behaviour.SnapFieldNetworkToLocal();
            }
        }

        [Preserve]
        public static void OnNetworkQuizChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if (!changed.Behaviour.HasStateAuthority)
            {
                changed.Behaviour.QuizNetworkToLocal();
            }
        }
        [Preserve]
        public static void OnNetworkFlipSwitchChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if (!changed.Behaviour.HasStateAuthority)
            {
                changed.Behaviour.FlipSwitchNetworkToLocal();
            }
        }
        [Preserve]
        public static void OnNetworkPressableChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if (!changed.Behaviour.HasStateAuthority)
            {
                changed.Behaviour.PressableNetworkToLocal();
            }
        }

        [Preserve]
        public static void OnNetworkKinematicPullableChanged(Changed<SpacesNetworkComponentSyncFusion> changed)
        {
            if (!changed.Behaviour.HasStateAuthority)
            {
                changed.Behaviour.KinematicPullableNetworkToLocal();
            }
        }


        #region Network to local

        /// <summary>
        /// Applies every struct in a fixed order without the authority check that the change
        /// callbacks make, so on the authority it writes the replicated values back into its own
        /// components. A kind with no component is skipped.
        /// </summary>
        public override void NetworkToLocal()
        {
            TransformNetworkToLocal();
            RotatableNetworkToLocal();
            SnapFieldNetworkToLocal();
            QuizNetworkToLocal();
            FlipSwitchNetworkToLocal();
            PressableNetworkToLocal();
            KinematicPullableNetworkToLocal();
        }

        /// <summary>
        /// Sets the component's target position, rotation, scale and grab flag instead of the Unity
        /// transform, leaving it to the component to act on them.
        /// </summary>
        public void TransformNetworkToLocal()
        {
            var network = FirstOfTypeOrDefault<SpacesNetworkTransform>();
            if (network != null)
            {
                network.targetPosition = networkTransformSync.position;
                network.targetRotation = networkTransformSync.rotation;
                network.targetScale = networkTransformSync.scale;
                network.targetIsGrabbed = networkTransformSync.isGrabbed;
            }
        }

        public void RotatableNetworkToLocal()
        {
            var network = FirstOfTypeOrDefault<SpacesNetworkRotatable>();
            if (network != null)
            {
                network.targetTotalTurnAngle = networkRotatableSync.totalTurnAngle;
            }
        }

        /// <summary>
        /// The snapped object ID and the lock flag are written before the component's own
        /// NetworkToLocal runs, so that call sees the new values.
        /// </summary>
        public void SnapFieldNetworkToLocal()
        {
            var network = FirstOfTypeOrDefault<SpacesNetworkSnapfield>();
            if (network != null)
            {
                network.snappedObjectID = networkSnapFieldSync.snappedObjectId;
                network.isLocked = networkSnapFieldSync.isLocked;
                network.NetworkToLocal();
            }
        }
        /// <summary>
        /// The four targets are set first, then the component's NetworkToLocal enumerator runs as a
        /// coroutine on this syncer, so it continues over later frames and stops if this syncer's
        /// GameObject is deactivated or destroyed. A change that arrives while one coroutine is
        /// still running starts a second one beside it.
        /// </summary>
        public void QuizNetworkToLocal()
        {
            var network = FirstOfTypeOrDefault<SpacesNetworkQuiz>();
            if (network != null)
            {
                network.targetRandomSeed = networkQuizSync.randomSeed;
                network.targetQuizAttempts = networkQuizSync.quizAttempts;
                network.targetQuestionIndex = networkQuizSync.questionIndex;
                network.targetAnswerIndex = networkQuizSync.answerIndex;
                StartCoroutine(network.NetworkToLocal());
            }
        }

        public void FlipSwitchNetworkToLocal()
        {
            var network = FirstOfTypeOrDefault<SpacesNetworkFlipSwitch>();
            if (network != null)
            {
                network.isFlippedUp = networkFlipSwitchSync.isFlippedUp;
                network.NetworkToLocal();
            }
        }
        /// <summary>
        /// The pressed flag is passed straight into the component's NetworkToLocal rather than
        /// stored in a field first.
        /// </summary>
        public void PressableNetworkToLocal()
        {
            var network = FirstOfTypeOrDefault<SpacesNetworkPressable>();
            if (network != null)
            {
                network.NetworkToLocal(networkPressableSync.isPressed);
            }
        }

        /// <summary>
        /// The target distance is stored before SyncValue is called, so that call works with the
        /// new distance.
        /// </summary>
        public void KinematicPullableNetworkToLocal()
        {
            var network = FirstOfTypeOrDefault<SpacesNetworkKinematicPullable>();
            if (network != null)
            {
                network.targetDistance = networkKinematicPullableSync.distance;
                network.SyncValue();
            }
        }

        #endregion

        #region Local to network

        /// <summary>
        /// Publishes every kind in turn; each method below repeats the authority check itself, so
        /// on a peer without authority this writes nothing.
        /// </summary>
        public override void LocalToNetwork()
        {
            TransformLocalToNetwork();
            RotatableLocalToNetwork();
            SnapFieldLocalToNetwork();
            QuizLocalToNetwork();
            FlipSwitchLocalToNetwork();
            PressableLocalToNetwork();

            KinematicPullableLocalToNetwork();
        }

        /// <summary>
        /// Object is null until this behaviour belongs to a spawned network object, so the check
        /// also covers calls made before spawning. Position and rotation are read in world space
        /// but scale is the local scale, and the grab flag comes from the component's target field,
        /// the same field that receivers write it back into.
        /// </summary>
        public void TransformLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority)
            {
                var network = FirstOfTypeOrDefault<SpacesNetworkTransform>();
                if (network != null)
                {
                    networkTransformSync = new NetworkTransformStruct
                    {
                        position = network.transform.position,
                        rotation = network.transform.rotation,
                        scale = network.transform.localScale,
                        isGrabbed = network.targetIsGrabbed
                    };
                }
            }
        }

        /// <summary>
        /// The rotatable's total turned angle is copied as is, with no wrapping in this code, and
        /// receivers store it as their target total angle.
        /// </summary>
        public void RotatableLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority)
            {
                var network = FirstOfTypeOrDefault<SpacesNetworkRotatable>();
                if (network != null)
                {
                    networkRotatableSync = new NetworkRotatableStruct
                    {
                        totalTurnAngle = network.rotatable.TotalTurnedAngle,
                    };
                }
            }
        }

        /// <summary>
        /// Assigning a new struct replaces the whole replicated value, and Fusion runs the
        /// receivers' change callback only when the value differs from the previous one.
        /// </summary>
        public void SnapFieldLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority)
            {
                var network = FirstOfTypeOrDefault<SpacesNetworkSnapfield>();
                if (network != null)
                {
                    networkSnapFieldSync = new NetworkSnapFieldStruct
                    {
                        snappedObjectId = network.snappedObjectID,
                        isLocked = network.isLocked,
                    };
                }
            }
        }
        /// <summary>
        /// Each current value becomes the matching target value on receivers: seed to seed,
        /// attempts to attempts, question index to question index, answer index to answer index.
        /// </summary>
        public void QuizLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority)
            {
                var network = FirstOfTypeOrDefault<SpacesNetworkQuiz>();
                if (network != null)
                {
                    networkQuizSync = new NetworkQuizStruct
                    {
                        randomSeed = network.currentRandomSeed,
                        quizAttempts = network.currentQuizAttempts,
                        questionIndex = network.currentQuestionIndex,
                        answerIndex = network.currentAnswerIndex,
                    };
                }
            }
        }
        /// <summary>
        /// Publishes the switch's flipped-up flag, which receivers store and then apply through the
        /// component's NetworkToLocal.
        /// </summary>
        public void FlipSwitchLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority)
            {
                var network = FirstOfTypeOrDefault<SpacesNetworkFlipSwitch>();
                if (network != null)
                {
                    networkFlipSwitchSync = new NetworkFlipSwitchStruct
                    {
                        isFlippedUp = network.isFlippedUp,
                    };
                }
            }
        }
        /// <summary>
        /// Reads the pressed state from the wrapped pressable itself rather than from a field on
        /// the network component.
        /// </summary>
        public void PressableLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority)
            {
                var network = FirstOfTypeOrDefault<SpacesNetworkPressable>();
                if (network != null)
                {
                    networkPressableSync = new NetworkPressableStruct
                    {
                        isPressed = network.pressable.IsButtonPressed,
                    };
                }
            }
        }
        /// <summary>
        /// Publishes the pullable's current distance, which receivers store as their target
        /// distance before calling SyncValue.
        /// </summary>
        public void KinematicPullableLocalToNetwork()
        {
            if (Object != null && Object.HasStateAuthority)
            {
                var network = FirstOfTypeOrDefault<SpacesNetworkKinematicPullable>();
                if (network != null)
                {
                    networkKinematicPullableSync = new NetworkKinematicPullableStruct
                    {
                        distance = network.kinematicPullable.distance,
                    };
                }
            }
        }

        #endregion
    }
}
