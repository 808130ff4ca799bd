/*
 * Enums for the kind of player rig and for a rig's activation state.
 */
namespace Spaces
{
    public enum SpacesPlayerRigType
    {
        None,
        Desktop,
        VR,
        Mobile
    }

    public enum RigActivationState
    {
        Inactive,
        Activating,
        Active,
        Deactivating
    }
}
