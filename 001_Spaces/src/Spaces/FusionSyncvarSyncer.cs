/*
 * Packs the values of a BoolVar list into one networked int, with bit i for boolVars[i]. On spawn
 * it subscribes to every BoolVar; the state authority then writes the local values, and every
 * other client applies the networked ones. Later local changes wait for state authority before
 * writing. A networked change runs OnValuesChanged, which writes every bit back into the BoolVars.
 * Despawn drops the subscriptions.
 */
using System.Collections.Generic;
using Fusion;
using Spaces.Fusion;
using Spaces.SyncVars;
using UnityEngine;
using UnityEngine.Scripting;

namespace Spaces
{
    /// <summary>
    /// Syncs the room's shared BoolVars, one bit each: a local change is written by the state
    /// authority (requested on change), a networked change is applied to the BoolVars. RoomController
    /// spawns one per session.
    /// </summary>
    public class FusionSyncvarSyncer : NetworkBehaviour
    {
        [SerializeField] private List<BoolVar> boolVars;

        [Networked(OnChanged = nameof(OnValuesChanged))]
        private int values { get; set; }

        public override void Spawned()
        {
            foreach (BoolVar boolVar in boolVars)
            {
                boolVar.onValueChanged += OnLocalValueChanged;
            }

            if (HasStateAuthority)
            {
                LocalToNetwork();
            }
            else
            {
                NetworkToLocal();
            }
        }

        public override void Despawned(NetworkRunner runner, bool hasState)
        {
            foreach (BoolVar boolVar in boolVars)
            {
                boolVar.onValueChanged -= OnLocalValueChanged;
            }
        }

        [Preserve]
        public static void OnValuesChanged(Changed<FusionSyncvarSyncer> changed)
        {
            changed.Behaviour.NetworkToLocal();
        }

        private async void OnLocalValueChanged(bool value)
        {
            // After the await, LocalToNetwork reads all BoolVars as they are at that moment, so
            // changes made while waiting go out in one write.
            await Object.WaitForStateAuthority();
            LocalToNetwork();
        }

        private void LocalToNetwork()
        {
            if (!Object.HasStateAuthority)
            {
                return;
            }

            int bits = 0;
            for (int i = 0; i < boolVars.Count; i++)
            {
                if (boolVars[i].Value)
                {
                    // Bit positions follow list order, which must match on every client. For
                    // example, true, false, true gives 1 + 4 = 5.
                    bits |= 1 << i;
                }
            }
            values = bits;
        }

        private void NetworkToLocal()
        {
            for (int i = 0; i < boolVars.Count; i++)
            {
                boolVars[i].ChangeValue((values & (1 << i)) != 0);
            }
        }
    }
}
