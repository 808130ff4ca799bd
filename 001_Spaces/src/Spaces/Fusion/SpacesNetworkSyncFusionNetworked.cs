using Fusion;
using Melritec.Spaces;

namespace Spaces.Fusion
{
    /// <summary>
    /// The networked halves of the syncers: the id that binds a syncer to its SpacesNetworkIdentity,
    /// and the variable syncer's value slots, each wired to its change callback.
    /// </summary>
    public abstract partial class SpacesNetworkSyncFusion<T>
    {
        [Networked(OnChanged = nameof(OnNetworkIdChanged))]
        public uint SpacesNetworkId { get; set; }

        /// <summary>The synced components; the component and event syncers name theirs.</summary>
        protected virtual T[] spacesNetworkSyncObjects => null;
    }

    public partial class SpacesNetworkVariableSyncFusion
    {
        [Networked(OnChanged = nameof(OnNetworkFloatChanged))]
        public float networkFloatSync { get; set; }

        [Networked(OnChanged = nameof(OnNetworkIntChanged))]
        public int networkIntSync { get; set; }

        [Networked(OnChanged = nameof(OnNetworkBoolChanged))]
        public NetworkBool networkBoolSync { get; set; }

        [Networked(OnChanged = nameof(OnNetworkStringChanged))]
        public NetworkString<_128> networkStringSync { get; set; }
    }
}
