/*
 * Desktop rig variant: reports its type as Desktop and exposes the serialized
 * SYLERIX_Mouse_Controller reference as read-only.
 */
using Fusion.XR.Shared.Rig;
using Pritatec;
using UnityEngine;

namespace Spaces
{
    public class SpacesDesktopPlayerRig : SpacesPlayerRig
    {
        [SerializeField]
        private SYLERIX_Mouse_Controller _mouseController;

        public SYLERIX_Mouse_Controller SYLERIXMouseController => _mouseController;

        public override SpacesPlayerRigType RigType => SpacesPlayerRigType.Desktop;

    }
}
