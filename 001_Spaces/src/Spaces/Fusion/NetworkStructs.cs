/*
 * Value structs implementing Fusion's INetworkStruct, each holding the networked state of one kind
 * of synced component. They hold only blittable fields and use NetworkBool instead of bool, as
 * Fusion's networked structs require.
 */
using Fusion;
using UnityEngine;

namespace Spaces.Fusion
{
    /// <summary>
    /// The networked states of the SDK's synced components, one struct per kind.
    /// </summary>
    public struct NetworkTransformStruct : INetworkStruct
    {
        /// <summary>
        /// Scale and grab state travel with the pose, so one struct write updates all four
        /// together.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
        public NetworkBool isGrabbed;
    }

    public struct NetworkRotatableStruct : INetworkStruct
    {
        public float totalTurnAngle;
    }

    public struct NetworkSnapFieldStruct : INetworkStruct
    {
        public uint snappedObjectId;
        public NetworkBool isLocked;
    }

    public struct NetworkQuizStruct : INetworkStruct
    {
        public int randomSeed;
        public int quizAttempts;
        public int questionIndex;
        public int answerIndex;
    }

    public struct NetworkFlipSwitchStruct : INetworkStruct
    {
        public NetworkBool isFlippedUp;
    }

    public struct NetworkPressableStruct : INetworkStruct
    {
        public NetworkBool isPressed;
    }

    public struct NetworkKinematicPullableStruct : INetworkStruct
    {
        public float distance;
    }
}
