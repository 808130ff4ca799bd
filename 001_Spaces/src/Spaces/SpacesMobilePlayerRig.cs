/*
 * Mobile rig variant whose only behaviour is reporting its type as Mobile.
 */
namespace Spaces
{
    public class SpacesMobilePlayerRig : SpacesPlayerRig
    {
        public override SpacesPlayerRigType RigType => SpacesPlayerRigType.Mobile;

    }
}
