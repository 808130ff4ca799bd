/*
 * VR rig variant whose only behaviour is reporting its type as VR.
 */
using Fusion.XR.Shared.Rig;
using UnityEngine;
using UnityEngine.XR;

namespace Spaces
{
    public class SpacesVRPlayerRig : SpacesPlayerRig
    {
        public override SpacesPlayerRigType RigType => SpacesPlayerRigType.VR;

    }
}
