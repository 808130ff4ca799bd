/*
 * Checks the room's network syncers end to end. Each test enters a room built from the Lab script,
 * sometimes extended, then drives local changes, simulated remote joins, remote property writes,
 * RPCs and spawns through script commands and frame steps. Assertions find syncers by generated
 * names such as "SYNCER - Light" or "EVENT-SYNCER - Bell" and compare their ids with the netId set
 * on each SpacesNetworkIdentity. Other assertions read the runtime log for sent RPCs and errors. A
 * remote write to a syncer leaves this peer without state authority over it, so later local
 * changes must ask for it back. The runtime spawn tests append Ball so the spawn controller has a
 * table to spawn from.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Fusion;
using Melritec.Spaces;
using Spaces.Fusion;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The app's syncers end to end: the main scene enters a built-in room, its spawners create the
/// syncers for the room's SDK components, and changes go out through the network stand-in and come
/// in from a simulated remote player.
/// </summary>
public class NetworkSyncTests : EngineTest
{
    /// <summary>
    /// Each synced object gets a distinct netId from 11 to 15, which the tests match against their
    /// syncers' ids. Lamp also gives its active-state component the same id 13, and Spawner has no
    /// table until Ball is appended.
    /// </summary>
    const string Lab = Floor + @"
object Light SpacesNetworkIdentity SpacesNetworkBool
set Light SpacesNetworkIdentity.netId 11
object Bell SpacesNetworkIdentity SpacesNetworkEvent
set Bell SpacesNetworkIdentity.netId 12
object Lamp SpacesNetworkIdentity SpacesNetworkActiveState
set Lamp SpacesNetworkIdentity.netId 13
set Lamp SpacesNetworkActiveState.netId 13
object Crate SpacesNetworkIdentity SpacesNetworkTransform
set Crate SpacesNetworkIdentity.netId 14
object Switch FlipSwitch SpacesNetworkFlipSwitch
set Switch SpacesNetworkIdentity.netId 15
object Spawner SpacesNetworkRuntimeSpawnController
";

    /// <summary>The ball a spawn controller makes at runtime; its table is made by the test.</summary>
    const string Ball = @"
object Ball SpacesNetworkSpawnable SpacesNetworkIdentity SpacesNetworkBool SpacesNetworkEvent SpacesNetworkActiveState
set Ball GameObject.active false
set Ball SpacesNetworkSpawnable.id ""6f1c1d2e-0000-4000-8000-000000000001""
asset Table SpacesNetworkSpawnablePrefabTable
set Table spacesNetworkSpawnables [@Ball:SpacesNetworkSpawnable]
set Spawner SpacesNetworkRuntimeSpawnController.prefabTable @Table
";

    [Fact]
    public void RoomLoadSpawnsASyncerBoundToEachSyncedObject()
    {
        EnterRoom(Lab);

        // Syncers are named after their object. Right after the room loads, this peer holds
        // authority, and binding has installed an authority-check delegate on the identity.
        var light = Find<SpacesNetworkVariableSyncFusion>("\"SYNCER - Light\"");
        Assert.Equal(11u, light.NetworkId);
        Assert.True(light.HasStateAuthority);
        Assert.NotNull(Find<SpacesNetworkIdentity>("Light").checkAuthorityDelegate);
        Assert.Equal(14u, Find<SpacesNetworkComponentSyncFusion>("\"SYNCER - Crate\"").NetworkId);
        Assert.Equal(12u, Find<SpacesNetworkEventSyncFusion>("\"EVENT-SYNCER - Bell\"").NetworkId);
        // One active-state syncer serves all of the room's active states here.
        Assert.Single(Object.FindObjectsOfType<SpacesNetworkActiveStateSyncFusion>());
    }

    // 3.5: the light starts on, so the bind sends true and the toggle turns it off everywhere
    [Fact]
    public void VariableChangesGoOutAndARemotePlayersChangeComesIn()
    {
        EnterRoom(Lab + "set Light SpacesNetworkBool.value true\n");
        var light = Find<SpacesNetworkBool>("Light");
        var syncer = Find<SpacesNetworkVariableSyncFusion>("\"SYNCER - Light\"");
        Assert.True(syncer.networkBoolSync);
        int heard = 0;
        // heard counts local change notifications: one from the toggle, then one from the incoming
        // remote value.
        light.onValueChanged += v => heard++;

        light.ToggleValue();
        Run("frames 3");
        Assert.False(syncer.networkBoolSync);
        Assert.Equal(1, heard);

        // The remote write of true reaches the bool here, fires the listener a second time and
        // takes this peer's authority over the syncer.
        Run("remote join Bob\nremote set \"SYNCER - Light\" SpacesNetworkVariableSyncFusion.networkBoolSync true\nframes 3");
        Assert.True(light.Value);
        Assert.Equal(2, heard);
        Assert.False(Find<SpacesNetworkVariableSyncFusion>("\"SYNCER - Light\"").HasStateAuthority);
    }

    [Fact]
    public void ALocalChangeRequestsTheAuthorityARemoteHoldsAndIsSent()
    {
        EnterRoom(Lab);
        // The remote player writes first, so it holds the light's syncer before the local toggle.
        Run("remote join Bob\nremote set \"SYNCER - Light\" SpacesNetworkVariableSyncFusion.networkBoolSync false\nframes 3");
        var syncer = Find<SpacesNetworkVariableSyncFusion>("\"SYNCER - Light\"");

        // Toggling here must request authority back before the new value, true, can be written to
        // the syncer.
        Find<SpacesNetworkBool>("Light").ToggleValue();
        Run("frames 3");

        Assert.True(syncer.networkBoolSync);
    }

    [Fact]
    public void AnEventFiresOnceHereAndIsSentToTheOthers()
    {
        EnterRoom(Lab);
        Run("remote join Bob");
        var bell = Find<SpacesNetworkEvent>("Bell");
        int rung = 0;
        bell.onEvent.AddListener(() => rung++);

        // A local invoke runs listeners once here and is sent to proxies only, so this peer is not
        // triggered a second time by its own broadcast.
        bell.Invoke();
        Run("frames 2");
        Assert.Equal(1, rung);
        Assert.Contains(Runtime.Log, l => l.Contains("RPC_BroadcastEvent() sent to Proxies (Bob)"));

        // A remote trigger request runs the listener here again, bringing the count to 2.
        Run("remote rpc Bob \"EVENT-SYNCER - Bell\" SpacesNetworkEventSyncFusion.RPC_RequestTriggerEvent\nframes 2");
        Assert.Equal(2, rung);
    }

    [Fact]
    public void ActiveFlagsFollowTheNetworkBothWays()
    {
        EnterRoom(Lab);

        // The assertion matches the whole log line, so any change to its wording breaks this test.
        Run("set Lamp GameObject.active false\nframes 3");
        Assert.Contains(Runtime.Log, l => l == "[Log] Network to Local on Lamp False");

        // The remote dictionary is keyed by the lamp's active-state netId 13, and the true entry
        // reactivates the lamp.
        Run("remote join Bob\nremote set ActiveStateSyncer(Clone) SpacesNetworkActiveStateSyncFusion.ActiveStatesDictionary {13=true}\nframes 3");
        Assert.True(Values.FindByPath("Lamp").activeSelf);
    }

    [Fact]
    public void PropStatesGoOutAndARemotePoseComesIn()
    {
        EnterRoom(Lab);
        Find<Pritatec.FlipSwitch>("Switch").FlipUp();
        Run("frames 3");
        var syncer = Find<SpacesNetworkComponentSyncFusion>("\"SYNCER - Switch\"");
        // networkFlipSwitchSync is non-public, so reflection reads the struct the syncer holds
        // after the flip.
        var sent = (NetworkFlipSwitchStruct)syncer.GetType().GetProperty("networkFlipSwitchSync", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(syncer);
        Assert.True(sent.isFlippedUp);

        // After thirty frames the crate must sit exactly at the remote position, not merely near
        // it.
        Run("remote join Bob\nremote set \"SYNCER - Crate\" SpacesNetworkComponentSyncFusion.networkTransformSync {position=(1,2,3),rotation=(0,0,0,1),scale=(1,1,1)}\nframes 30");
        Assert.Equal(new Vector3(1, 2, 3), Values.FindByPath("Crate").transform.position);
    }

    [Fact]
    public void RemotePropStatesReachTheirComponents()
    {
        // Each prop pairs its SDK component with a network component and a netId from 21 to 25.
        // Plug starts 2 units from the socket, so only the synced state can attach it.
        EnterRoom(Lab + @"
object Panel/Button Pressable SpacesNetworkPressable BoxCollider
set Panel/Button Pressable.pressDepth 0.02
set Panel/Button SpacesNetworkIdentity.netId 21
object Knob Rotatable SpacesNetworkRotatable BoxCollider
set Knob SpacesNetworkIdentity.netId 22
set Knob Rotatable.localRotationAxis 0,0,1
object Drawer KinematicPullable SpacesNetworkKinematicPullable BoxCollider
set Drawer SpacesNetworkIdentity.netId 23
set Drawer KinematicPullable.maxDistance 0.5
object Socket SnapField SpacesNetworkSnapfield
set Socket SpacesNetworkIdentity.netId 24
object Plug Snappable SpacesNetworkSnappable SphereCollider
set Plug SpacesNetworkIdentity.netId 25
set Plug Transform.localPosition 0,0,2
");
        // One remote write per prop syncer. The snap field state names the plug by its netId 25
        // and also locks the socket.
        Run(@"remote join Bob
remote set ""SYNCER - Button"" SpacesNetworkComponentSyncFusion.networkPressableSync {isPressed=true}
remote set ""SYNCER - Knob"" SpacesNetworkComponentSyncFusion.networkRotatableSync {totalTurnAngle=45}
remote set ""SYNCER - Drawer"" SpacesNetworkComponentSyncFusion.networkKinematicPullableSync {distance=0.3}
remote set ""SYNCER - Socket"" SpacesNetworkComponentSyncFusion.networkSnapFieldSync {snappedObjectId=25,isLocked=true}
wait 2");

        // A pressed state moves the button by its pressDepth, 0.02, along local z. The drawer's
        // synced distance 0.3 appears as local z -0.3, and the knob reports the 45 degrees as its
        // total turn.
        Assert.Equal(0.02f, Values.FindByPath("Panel/Button").transform.localPosition.z, 3);
        Assert.Equal(45f, Find<Pritatec.Rotatable>("Knob").TotalTurnedAngle, 1);
        Assert.Equal(-0.3f, Values.FindByPath("Drawer").transform.localPosition.z, 3);
        Assert.Same(Find<Pritatec.Snappable>("Plug"), Find<Pritatec.SnapField>("Socket").snappedObject);
        Assert.True(Find<Pritatec.SnapField>("Socket").IsLocked);
    }

    [Fact]
    public void ARuntimeSpawnGetsItsOwnSyncersEventsIncluded()
    {
        EnterRoom(Lab + Ball);
        // Bob fills the room's active-state syncer, so the ball's active state gets a syncer of its own.
        Run("remote join Bob\nremote set ActiveStateSyncer(Clone) SpacesNetworkActiveStateSyncFusion.ActiveStatesDictionary {"
            + string.Join(",", Enumerable.Range(1, 97).Select(i => i + "=true")) + "}\nframes 2");

        // Spawning entry 0 creates Ball(Clone) with a fresh nonzero netId. Its spawnable, variable
        // and event syncers must all carry that same id.
        Run("call Spawner SpacesNetworkRuntimeSpawnController.SpawnPrefab 0\nframes 2");

        var spawned = Find<SpacesNetworkIdentity>("Ball(Clone)");
        Assert.NotEqual(0u, spawned.netId);
        Assert.Equal(spawned.netId, Find<SpacesNetworkSpawnableSyncFusion>("\"Spawnable-SYNCER - Ball(Clone)\"").NetworkIdSync);
        Assert.Equal(spawned.netId, Find<SpacesNetworkVariableSyncFusion>("\"SYNCER - Ball(Clone)\"").NetworkId);
        Assert.Equal(spawned.netId, Find<SpacesNetworkEventSyncFusion>("\"EVENT-SYNCER - Ball(Clone)\"").NetworkId);
        // The filled room syncer plus the ball's own active-state syncer make two.
        Assert.Equal(2, Object.FindObjectsOfType<SpacesNetworkActiveStateSyncFusion>().Length);

        // Its despawn takes all of its syncers along.
        Run("call Spawner SpacesNetworkRuntimeSpawnController.DespawnLocally @Ball(Clone):SpacesNetworkSpawnable\nframes 3");
        Assert.DoesNotContain(Object.FindObjectsOfType<SpacesNetworkEventSyncFusion>(), s => s.NetworkId == spawned.netId);
        // After the despawn, only the room's syncer is left.
        Assert.Single(Object.FindObjectsOfType<SpacesNetworkActiveStateSyncFusion>());
    }

    [Fact]
    public void ARemotePlayersRuntimeSpawnIsRecreatedHere()
    {
        EnterRoom(Lab + Ball);

        // The remote spawn carries the same id string as the Ball template, plus the ids and
        // position to apply. This peer recreates the ball from its table with those values.
        Run("remote join Bob\nremote spawn Bob Prefabs/SpawnableSyncer SpacesNetworkSpawnableSyncFusion.spawnableIdSync=6f1c1d2e-0000-4000-8000-000000000001 "
            + "SpacesNetworkSpawnableSyncFusion.networkIdSync=500 SpacesNetworkSpawnableSyncFusion.pooledComponentIdSync=501 SpacesNetworkSpawnableSyncFusion.positionSync=(1,0,2)\nframes 2");

        var copy = Find<SpacesNetworkIdentity>("Ball(Clone)");
        Assert.Equal(500u, copy.netId);
        // networkIdSync lands on the identity, and pooledComponentIdSync lands on the active-state
        // component.
        Assert.Equal(501u, copy.GetComponent<SpacesNetworkActiveState>().netId);
        Assert.Equal(new Vector3(1, 0, 2), copy.transform.position);
    }

    // A spawn controller that outlives a room reload is hooked up once, so a spawn gets one syncer.
    [Fact]
    public void AfterARoomReloadASpawnGetsOneSyncer()
    {
        // Setup runs inside the callback of a single-user room. Keeper and KeptBall are marked
        // DontDestroyOnLoad so they survive the reload.
        EnterRoom(Lab, multiUser: false, () =>
        {
            Run(@"object Keeper SpacesNetworkRuntimeSpawnController
object KeptBall SpacesNetworkSpawnable SpacesNetworkIdentity SpacesNetworkBool
set KeptBall GameObject.active false
set KeptBall SpacesNetworkSpawnable.id ""6f1c1d2e-0000-4000-8000-000000000002""
asset KeptTable SpacesNetworkSpawnablePrefabTable
set KeptTable spacesNetworkSpawnables [@KeptBall:SpacesNetworkSpawnable]
set Keeper SpacesNetworkRuntimeSpawnController.prefabTable @KeptTable");
            Object.DontDestroyOnLoad(Values.FindByPath("Keeper"));
            Object.DontDestroyOnLoad(Values.FindByPath("KeptBall"));
        });
        // The wait gives the reload time to finish before the kept controller is used.
        Run("call RoomController RoomController.ReloadRoom\nwait 8");

        Run("call Keeper SpacesNetworkRuntimeSpawnController.SpawnPrefab 0\nframes 2");
        // A controller hooked up twice would produce a second spawnable syncer here.
        Assert.Single(Object.FindObjectsOfType<SpacesNetworkSpawnableSyncFusion>());
    }

    [Fact]
    public void ManyActiveStatesAreSplitOverSyncersOfSixtyFour()
    {
        // The 64 extra active states plus Lamp make 65, one more than a syncer holds, so a second
        // syncer is needed.
        string room = Lab + string.Concat(Enumerable.Range(0, 64).Select(i => $"object S{i} SpacesNetworkIdentity SpacesNetworkActiveState\nset S{i} SpacesNetworkActiveState.netId {100 + i}\n"));
        EnterRoom(room);

        var syncers = Object.FindObjectsOfType<SpacesNetworkActiveStateSyncFusion>();
        Assert.Equal(2, syncers.Length);
    }

    [Fact]
    public void ASyncerWhoseIdentityIsMissingRetriesAndThenGivesUp()
    {
        EnterRoom(Lab);
        var runner = Object.FindObjectOfType<NetworkRunner>();
        GameObject prefab = Values.FindByPath("Prefabs/VariableSyncer");

        // The syncer is given netId 99 before any identity carries that id. The identity appears
        // half a second later, and within the following second the syncer binds to it.
        runner.Spawn(prefab, null, null, null, (r, o) => o.GetComponent<SpacesNetworkVariableSyncFusion>().SpacesNetworkId = 99);
        Run("wait 0.5\nobject Late SpacesNetworkIdentity SpacesNetworkInt\nset Late SpacesNetworkIdentity.netId 99");
        SpacesNetworkIdentity.Flush();
        Run("wait 1");
        Assert.NotNull(Find<SpacesNetworkIdentity>("Late").checkAuthorityDelegate);

        // No identity ever gets netId 98, so after seven seconds the syncer has stopped retrying
        // and logged this error.
        runner.Spawn(prefab, null, null, null, (r, o) => o.GetComponent<SpacesNetworkVariableSyncFusion>().SpacesNetworkId = 98);
        Run("wait 7");
        Assert.Contains(Runtime.Log, l => l == "[Error] Could not find SpacesNetworkIdentity for netID: 98");
    }
}
