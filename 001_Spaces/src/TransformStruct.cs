using Fusion;
using UnityEngine;

/// <summary>
/// A networked pose.
/// </summary>
public struct TransformStruct : INetworkStruct
{
    public Vector3 position;
    public Quaternion rotation;
    public Vector3 scale;
}
