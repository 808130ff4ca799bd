using System.Collections;

namespace Spaces.PlayerRig
{
    /// <summary>
    /// Brings one kind of player rig in and out of use; the rig manager runs both routines as
    /// coroutines when it switches rigs.
    /// </summary>
    public interface IPlayerRigActivator
    {
        IEnumerator ActivateRig(SpacesPlayerRig rig, SpacesPlayerRig previousRig = null);
        IEnumerator DeactivateRig(SpacesPlayerRig rig);
    }
}
