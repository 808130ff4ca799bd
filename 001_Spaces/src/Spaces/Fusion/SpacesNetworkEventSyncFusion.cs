/*
 * Carries one-shot events between peers through Fusion RPCs rather than replicated state.
 * LocalToNetwork routes each event through whichever peer holds state authority. That peer fires
 * the event locally and broadcasts it to proxies, so each peer runs EventNetworkToLocal once per
 * event.
 */
using Melritec.Spaces;
using UnityEngine;
using Fusion;
using Fusion.Sockets;

namespace Spaces.Fusion
{
    public class SpacesNetworkEventSyncFusion : SpacesNetworkSyncFusion<ISpacesNetworkEvent>
    {
        [SerializeField] private ISpacesNetworkEvent[] spacesNetworkEvents;

        protected override ISpacesNetworkEvent[] spacesNetworkSyncObjects => spacesNetworkEvents;

        /// <summary>
        /// A non-empty event array means an earlier connection was made, so a second call logs and
        /// returns. Otherwise the GameObject is renamed after the identity, which makes the syncer
        /// easy to spot in the hierarchy, before the base connection is made.
        /// </summary>
        public override void ConnectTo(SpacesNetworkIdentity spacesNetworkIdentity)
        {
            if (spacesNetworkEvents != null && spacesNetworkEvents.Length > 0)
            {
                Debug.LogError("SpacesNetworkEventSyncFusion is already connected!", this);
                return;
            }
            gameObject.name = "EVENT-SYNCER - " + spacesNetworkIdentity.name;

            base.ConnectTo(spacesNetworkIdentity);
        }



        /// <summary>
        /// With no authority anywhere, this waits for this peer to gain it (limit argument 8f); on
        /// success it fires and broadcasts, otherwise it warns and the event is dropped. The
        /// authority fires locally before broadcasting because the broadcast targets proxies only
        /// and would never reach itself. Any other peer asks the authority, then receives the event
        /// through that authority's broadcast.
        /// </summary>
        public override async void LocalToNetwork()
        {
            if (Object.StateAuthority == PlayerRef.None)
            {
                await Object.WaitForStateAuthority(8f);
                if (HasStateAuthority)
                {
                    EventNetworkToLocal();
                    RPC_BroadcastEvent();
                }
                else
                {
                    Debug.LogWarning("Failed to get authority for SpacesNetworkEventSyncFusion.");
                }
            }
            else
            {
                if (HasStateAuthority)
                {
                    EventNetworkToLocal();
                    RPC_BroadcastEvent();

                }
                else
                {
                    RPC_RequestTriggerEvent();
                }
            }
        }

        [Rpc(sources: RpcSources.All, targets: RpcTargets.StateAuthority)]
        private void RPC_RequestTriggerEvent()
        {
            EventNetworkToLocal();
            RPC_BroadcastEvent();
        }

        [Rpc(sources: RpcSources.StateAuthority, targets: RpcTargets.Proxies)]
        private void RPC_BroadcastEvent()
        {
            EventNetworkToLocal();
        }

        private void EventNetworkToLocal()
        {
            SpacesNetworkEvent spacesNetworkEvent = FirstOfTypeOrDefault<SpacesNetworkEvent>();
            if (spacesNetworkEvent != null)
            {
                spacesNetworkEvent.NetworkToLocal();
            }
        }

        /// <summary>
        /// Left empty because this class holds no replicated state; events arrive only through the
        /// RPCs above.
        /// </summary>
        public override void NetworkToLocal()
        {

        }
    }
}
