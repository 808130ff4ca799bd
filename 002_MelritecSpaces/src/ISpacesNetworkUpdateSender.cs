using System;

namespace Melritec.Spaces
{
    /// <summary>
    /// A component whose local changes a syncer sends: the syncer sets the delegate when it binds.
    /// </summary>
    public interface ISpacesNetworkUpdateSender
    {
        Action sendUpdateDelegate { get; set; }
    }
}
