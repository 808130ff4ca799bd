/*
 * Networked float variable that uses the shared SpacesNetworkVariableBase behaviour unchanged.
 */
using UnityEngine;

namespace Melritec.Spaces
{
    [DisallowMultipleComponent]
    public class SpacesNetworkFloat : SpacesNetworkVariableBase<float>
    {
    }
}
