/*
 * Links a Fusion network object to a SpacesNetworkIdentity chosen by a networked numeric id, then
 * mirrors values between that identity's sender components of type T and networked state. Spawned
 * or the id-change callback runs Setup, which looks the identity up by id and retries on a
 * coroutine until it is found. InitNetId then caches the identity. ConnectTo gives the identity
 * delegates for requesting, releasing and checking state authority, and points each sender's
 * sendUpdateDelegate at LocalToNetwork. Once connected, the state authority pushes local values to
 * the network and other peers pull them. SpacesNetworkVariableSyncFusion applies this to one
 * float, int, bool and string.
 */
using System.Collections;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fusion;
using Melritec.Spaces;
using UnityEngine;
using UnityEngine.Scripting;

namespace Spaces.Fusion
{
    public abstract partial class SpacesNetworkSyncFusion<T> : NetworkBehaviour, IStateAuthorityChanged where T : ISpacesNetworkUpdateSender
    {
        /// <summary>
        /// Serialized default for SpacesNetworkId. The CopyBackingFieldsToState and
        /// CopyStateToBackingFields overrides move it to and from networked state.
        /// </summary>
        [SerializeField] [DefaultForProperty(nameof(SpacesNetworkId), 0, 1)]
        private uint _SpacesNetworkId;

        public uint NetworkId => SpacesNetworkId;

        /// <summary>
        /// Filled by ConnectTo and null until then, which makes FirstOfTypeOrDefault return null.
        /// </summary>
        protected T[] updateSenders;
        SpacesNetworkIdentity spacesNetworkIdentity;
        /// <summary>
        /// Set by the first failed lookup. While it is non-null, a failed Setup starts no second
        /// coroutine, so the Setup calls made inside RetrySetup don't start nested retries.
        /// </summary>
        Coroutine RetrySetupRoutine;

        public abstract void LocalToNetwork();
        public abstract void NetworkToLocal();

        /// <summary>
        /// Fusion change callback for the id. It runs Setup only while no identity is cached, so a
        /// later change after connecting doesn't connect again. [Preserve] keeps Unity's code
        /// stripping from removing it.
        /// </summary>
        [Preserve]
        public static void OnNetworkIdChanged(Changed<SpacesNetworkSyncFusion<T>> changed)
        {
            if (changed.Behaviour.spacesNetworkIdentity == null)
            {
                changed.Behaviour.Setup();
            }
        }

        /// <summary>
        /// With a non-zero id, the state authority connects to the identity InitNetId stored; a
        /// peer that has no identity yet (a late joiner: the spawn state raises no
        /// OnNetworkIdChanged) looks it up through Setup.
        /// </summary>
        public override void Spawned()
        {
            if (SpacesNetworkId != 0)
            {
                if (spacesNetworkIdentity == null)
                {
                    Setup();
                }
                else if (HasStateAuthority)
                {
                    // The identity was cached before spawn, e.g. through InitNetId, so only the
                    // state authority connects here. Other peers that already have an identity do
                    // nothing.
                    ConnectTo(spacesNetworkIdentity);
                }
            }
            else
            {
                // On a peer without authority, a zero id is left alone here, and Setup runs only
                // when OnNetworkIdChanged or another caller triggers it.
                if (HasStateAuthority)
                {
                    Debug.LogError("SpacesNetworkId is 0 on the master!", this);
                }
            }
        }

        /// <summary>
        /// Tries Setup three more times, at about 0.1 s, 1.1 s and 6.1 s of real time after
        /// starting, unaffected by Time.timeScale. It stops at the first success and logs an error
        /// after the third miss.
        /// </summary>
        IEnumerator RetrySetup()
        {
            yield return new WaitForSecondsRealtime(0.1f);
            Setup();
            if (spacesNetworkIdentity != null)
            {
                yield break;
            }

            yield return new WaitForSecondsRealtime(1.0f);
            Setup();
            if (spacesNetworkIdentity != null)
            {
                yield break;
            }

            yield return new WaitForSecondsRealtime(5.0f);
            Setup();
            if (spacesNetworkIdentity != null)
            {
                yield break;
            }

            Debug.LogError("Could not find SpacesNetworkIdentity for netID: " + SpacesNetworkId);
        }

        void Setup()
        {
            spacesNetworkIdentity = SpacesNetworkIdentity.GetByID(SpacesNetworkId);
            if (spacesNetworkIdentity == null)
            {
                if (RetrySetupRoutine == null)
                {
                    RetrySetupRoutine = StartCoroutine(RetrySetup());
                }

                return;
            }

            // Renames the GameObject for the hierarchy. The variable syncer's ConnectTo, which
            // runs next, renames it again.
            gameObject.name = "SYNCER - " + spacesNetworkIdentity.name;
            // The identity is cached before ConnectTo wires it, so a later OnNetworkIdChanged or
            // Spawned sees it and skips a second Setup.
            InitNetId(spacesNetworkIdentity);
            ConnectTo(spacesNetworkIdentity);
        }

        public virtual void InitNetId(SpacesNetworkIdentity spacesNetworkIdentity)
        {
            SpacesNetworkId = spacesNetworkIdentity.netId;
            this.spacesNetworkIdentity = spacesNetworkIdentity;
        }

        public virtual void ConnectTo(SpacesNetworkIdentity spacesNetworkIdentity)
        {
            // Delegates left by an earlier connection are only logged here; the assignments below
            // replace them.
            if (spacesNetworkIdentity.requestAuthorityDelegate != null)
            {
                Debug.LogError("requestAuthorityDelegate is already set - this should noch happen!", this);
            }

            spacesNetworkIdentity.requestAuthorityDelegate = Object.RequestStateAuthority;
            spacesNetworkIdentity.clearAuthorityDelegate = Object.ReleaseStateAuthority;
            // Reports false once the network object is gone, instead of failing on a null Object.
            spacesNetworkIdentity.checkAuthorityDelegate = () => Object != null && Object.HasStateAuthority;
            // Senders are read from the identity's own GameObject, and from then on each one's
            // sendUpdateDelegate triggers LocalToNetwork.
            updateSenders = spacesNetworkIdentity.GetComponents<T>();
            foreach (var networkVariable in updateSenders)
            {
                networkVariable.sendUpdateDelegate = LocalToNetwork;
            }

            // The authority seeds the network with its local values. Other peers overwrite their
            // local values with what the network holds.
            if (Object.HasStateAuthority)
            {
                LocalToNetwork();
            }
            else
            {
                NetworkToLocal();
            }
        }

        /// <summary>
        /// Implements IStateAuthorityChanged by forwarding the change to the identity's listeners.
        /// </summary>
        public void StateAuthorityChanged()
        {
            spacesNetworkIdentity.NotifyAuthorityChangeListeners();
        }

        /// <summary>
        /// Returns the first sender that is a T0, or null before ConnectTo. If the identity has two
        /// float senders, only the first is ever synced.
        /// </summary>
        public T0 FirstOfTypeOrDefault<T0>() where T0 : class
        {
            if (updateSenders == null)
            {
                return null;
            }

            return updateSenders.OfType<T0>().FirstOrDefault();
        }

        bool HasObjectStateAuthority()
        {
            return Object != null && Object.HasStateAuthority;
        }
        /// <summary>
        /// Writes the serialized default into networked state. firstTime is not used.
        /// </summary>
        public override void CopyBackingFieldsToState(bool firstTime)
        {
            SpacesNetworkId = _SpacesNetworkId;
        }

        public override void CopyStateToBackingFields()
        {
            _SpacesNetworkId = SpacesNetworkId;
        }
    }

    public partial class SpacesNetworkVariableSyncFusion : SpacesNetworkSyncFusion<ISpacesNetworkVariable>
    {
        /// <summary>
        /// ConnectTo refuses to run when this serialized array has entries, and logs that the
        /// syncer is already connected.
        /// </summary>
        [SerializeField] private ISpacesNetworkVariable[] spacesNetworkSyncVariables;

        [DefaultForProperty(nameof(networkFloatSync), 1, 1)] [SerializeField]
        private float _networkFloatSync;

        [DefaultForProperty(nameof(networkIntSync), 2, 1)] [SerializeField]
        private int _networkIntSync;

        [SerializeField] [DefaultForProperty(nameof(networkBoolSync), 3, 1)]
        private NetworkBool _networkBoolSync;

        [SerializeField] [DefaultForProperty(nameof(networkStringSync), 4, 129)]
        private NetworkString<_128> _networkStringSync;

        protected ISpacesNetworkVariable[] spacesNetworkSyncObjects => spacesNetworkSyncVariables;

        public override void ConnectTo(SpacesNetworkIdentity spacesNetworkIdentity)
        {
            if (spacesNetworkSyncVariables != null && spacesNetworkSyncVariables.Length > 0)
            {
                Debug.LogError("SpacesNetworkVariableSyncFusion is already connected!", this);
                return;
            }

            gameObject.name = "VARIABLE-SYNCER - " + spacesNetworkIdentity.name;
            base.ConnectTo(spacesNetworkIdentity);
        }

        #region Change Callbacks

        /// <summary>
        /// Each change callback refreshes only the sender of the matching type, so a float change
        /// leaves the int, bool and string senders untouched.
        /// </summary>
        [Preserve]
        public static void OnNetworkFloatChanged(Changed<SpacesNetworkVariableSyncFusion> changed)
        {
            changed.Behaviour.FloatNetworkToLocal();
        }

        [Preserve]
        public static void OnNetworkIntChanged(Changed<SpacesNetworkVariableSyncFusion> changed)
        {
            changed.Behaviour.IntNetworkToLocal();
        }

        [Preserve]
        public static void OnNetworkBoolChanged(Changed<SpacesNetworkVariableSyncFusion> changed)
        {
            changed.Behaviour.BoolNetworkToLocal();
        }

        [Preserve]
        public static void OnNetworkStringChanged(Changed<SpacesNetworkVariableSyncFusion> changed)
        {
            changed.Behaviour.StringNetworkToLocal();
        }

        #endregion

        #region NetworkToLocal

        /// <summary>
        /// Pulls all four networked values; any type without a matching sender is skipped.
        /// </summary>
        public override void NetworkToLocal()
        {
            FloatNetworkToLocal();
            IntNetworkToLocal();
            BoolNetworkToLocal();
            StringNetworkToLocal();
        }


        public void FloatNetworkToLocal()
        {
            var floatObject = this.FirstOfTypeOrDefault<SpacesNetworkFloat>();
            if (floatObject != null)
                floatObject.NetworkToLocal(networkFloatSync);
        }

        private void IntNetworkToLocal()
        {
            var intObject = this.FirstOfTypeOrDefault<SpacesNetworkInt>();
            if (intObject != null)
                intObject.NetworkToLocal(networkIntSync);
        }

        private void BoolNetworkToLocal()
        {
            var boolObject = this.FirstOfTypeOrDefault<SpacesNetworkBool>();
            if (boolObject != null)
                boolObject.NetworkToLocal(networkBoolSync);
        }

        private void StringNetworkToLocal()
        {
            var stringObject = this.FirstOfTypeOrDefault<SpacesNetworkString>();
            if (stringObject != null)
                stringObject.NetworkToLocal(networkStringSync.Value);
        }

        #endregion

        #region LocalToNetwork

        /// <summary>
        /// Used as each sender's sendUpdateDelegate. Being async void, it returns to the caller at
        /// the await, and it writes values only after authority is confirmed. If authority is still
        /// missing after the wait, it logs and writes nothing.
        /// </summary>
        public override async void LocalToNetwork()
        {
            await Object.WaitForStateAuthority(8f);

            if (!Object.HasStateAuthority)
            {
                Debug.LogError("Failed to get state authority", this);
                return;
            }

            FloatLocalToNetwork();
            IntLocalToNetwork();
            BoolLocalToNetwork();
            StringLocalToNetwork();
        }

        /// <summary>
        /// Rechecks authority because this method is public and may be called without
        /// LocalToNetwork's wait. Without authority, the write is skipped.
        /// </summary>
        public void FloatLocalToNetwork()
        {
            if (Object.HasStateAuthority)
            {
                var floatObject = this.FirstOfTypeOrDefault<SpacesNetworkFloat>();
                if (floatObject != null) networkFloatSync = floatObject.newSyncValue;
            }
        }

        private void IntLocalToNetwork()
        {
            if (Object.HasStateAuthority)
            {
                var intObject = this.FirstOfTypeOrDefault<SpacesNetworkInt>();
                if (intObject != null) networkIntSync = intObject.newSyncValue;
            }
        }

        private void BoolLocalToNetwork()
        {
            if (Object.HasStateAuthority)
            {
                var boolObject = this.FirstOfTypeOrDefault<SpacesNetworkBool>();
                if (boolObject != null) networkBoolSync = boolObject.newSyncValue;
            }
        }

        private void StringLocalToNetwork()
        {
            if (Object.HasStateAuthority)
            {
                var stringObject = this.FirstOfTypeOrDefault<SpacesNetworkString>();
                if (stringObject != null) networkStringSync = stringObject.newSyncValue;
            }
        }

        #endregion

        /// <summary>
        /// Calls the base first so the id reaches state along with the four values.
        /// </summary>
        public override void CopyBackingFieldsToState(bool firstTime)
        {
            base.CopyBackingFieldsToState(firstTime);
            networkFloatSync = _networkFloatSync;
            networkIntSync = _networkIntSync;
            networkBoolSync = _networkBoolSync;
            networkStringSync = _networkStringSync;
        }

        public override void CopyStateToBackingFields()
        {
            base.CopyStateToBackingFields();
            _networkFloatSync = networkFloatSync;
            _networkIntSync = networkIntSync;
            _networkBoolSync = networkBoolSync;
            _networkStringSync = networkStringSync;
        }
    }
}
