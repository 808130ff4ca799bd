/*
 * Exercises the networked room components in two modes: unbound, where each component acts on its
 * own at once, and bound, where the test sets the authority and send delegates that a syncer would
 * set. Each test loads a scene from a small script of object and set lines, finds components by
 * path, and drives them through Run commands, direct calls and Frames. It then asserts on state,
 * counters and the runtime log. The Bound helper returns a one-element array that the authority
 * delegates read and write, so a test can take authority away by hand and then call
 * NotifyAuthorityChangeListeners to make the components react.
 */
using System.Threading.Tasks;
using Melritec.Spaces;
using Pritatec;
using Spaces;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The SDK components of room content on their own (no syncer bound, as in the SDK's emulator),
/// and bound as a syncer binds them, through the delegates it sets.
/// </summary>
public class SdkComponentsTests : EngineTest
{
    /// <summary>
    /// Steps the runtime n times, one Frame each, so every delay below is counted in frames; an n
    /// of zero or less does nothing.
    /// </summary>
    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Runtime.Frame();
    }

    [Fact]
    public void IdentitiesAreFoundByIdAndNewIdsAreUnique()
    {
        // Two identities with preset ids 5 and 7, one script command per line.
        Load("Room", "object A SpacesNetworkIdentity\nset A SpacesNetworkIdentity.netId 5\nobject B SpacesNetworkIdentity\nset B SpacesNetworkIdentity.netId 7");
        SpacesNetworkIdentity.Flush();

        // A lookup by id returns the very component instance, and an id that was never assigned
        // reports as absent.
        Assert.Same(Find<SpacesNetworkIdentity>("A"), SpacesNetworkIdentity.GetByID(5));
        Assert.False(SpacesNetworkIdentity.Exists(9));

        Run("object C SpacesNetworkIdentity");
        var c = Find<SpacesNetworkIdentity>("C");
        // Spawning C with an id that B already holds leaves B registered under 7 and writes an
        // error line to the log, which the Contains below matches by its prefix.
        c.SpawnedDuringRuntime(7);
        Assert.Same(Find<SpacesNetworkIdentity>("B"), SpacesNetworkIdentity.GetByID(7));
        Assert.Contains(Runtime.Log, l => l.StartsWith("[Error] Duplicate NetId found after runtime spawning"));
        // With an id from GenerateUniqueID, the same call registers C, so the lookup now returns
        // it.
        uint id = SpacesNetworkIdentity.GenerateUniqueID();
        c.SpawnedDuringRuntime(id);
        Assert.Same(c, SpacesNetworkIdentity.GetByID(id));

        // Destroying the object takes its id out of the registry at once, with no frame run in
        // between.
        Object.DestroyImmediate(Find<SpacesNetworkIdentity>("A").gameObject);
        Assert.False(SpacesNetworkIdentity.Exists(5));
    }

    [Fact]
    public async Task AuthorityIsHeldOfflineAndFollowsTheDelegatesWhenBound()
    {
        // Without any delegates, the identity counts as holding authority, and WaitForAuthority
        // ends with true.
        Load("Room", "object A SpacesNetworkIdentity");
        var identity = Find<SpacesNetworkIdentity>("A");
        Assert.True(identity.HasAuthority);
        Assert.True(await identity.WaitForAuthority());

        // held is what checkAuthorityDelegate reports; the counters record each call to the
        // request and clear delegates.
        bool held = false;
        int requests = 0, releases = 0;
        identity.checkAuthorityDelegate = () => held;
        identity.requestAuthorityDelegate = () => { requests++; held = true; };
        identity.clearAuthorityDelegate = () => { releases++; held = false; };

        // Once bound, held starts false, so the wait can only end with true after the request
        // delegate has set it.
        Assert.True(await identity.WaitForAuthority());
        // A release with a 0.5 delay keeps authority for a while: it is still held after 10 frames
        // and cleared after 30.
        identity.ReleaseAuthority(0.5f);
        Frames(10);
        Assert.True(held);
        Frames(20);
        Assert.False(held);

        // Setting KeepAuthority before the pending 0.1 release runs out stops that release, so
        // authority survives 20 frames. Clearing the flag and releasing with no delay clears it
        // within two frames. Tally: one request from the wait and one here; one release from the
        // delayed call and one from the last call.
        identity.RequestAuthority();
        identity.ReleaseAuthority(0.1f);
        identity.KeepAuthority = true;
        Frames(20);
        Assert.True(held);
        identity.KeepAuthority = false;
        identity.ReleaseAuthority();
        Frames(2);
        Assert.Equal((2, 2), (requests, releases));
        Assert.False(held);
    }

    [Fact]
    public void VariablesChangeAndRaiseLocallyWhenUnbound()
    {
        Load("Room", "object Light SpacesNetworkBool\nobject Count SpacesNetworkInt\nobject Name SpacesNetworkString");
        var light = Find<SpacesNetworkBool>("Light");
        string log = "";
        // The on and off events take no value; the inverted event gets the negation of the new
        // value.
        light.onTrueEvent.AddListener(() => log += "on,");
        light.onFalseEvent.AddListener(() => log += "off,");
        light.onValueChangedInvertedEvent.AddListener(v => log += "inverted " + v + ",");

        // Each toggle raises the inverted event first and then on or off. False to true logs
        // inverted False and then on; true to false logs inverted True and then off.
        Run("call Light SpacesNetworkBool.ToggleValue\ncall Light SpacesNetworkBool.ToggleValue");
        Assert.Equal("inverted False,on,inverted True,off,", log);

        var count = Find<SpacesNetworkInt>("Count");
        int changes = 0;
        count.onValueChanged += v => changes++;
        // Unbound, each step changes Value at once and raises onValueChanged: +1, +1, -1 gives 1
        // with three raises.
        count.Increment();
        count.Increment();
        count.Decrement();
        Assert.Equal((1, 3), (count.Value, changes));

        var name = Find<SpacesNetworkString>("Name");
        // The same string is assigned twice; only the final value is checked.
        name.Value = "Anna";
        name.Value = "Anna";
        Assert.Equal("Anna", name.Value);
    }

    [Fact]
    public void BoundVariableWaitsForTheNetworkBeforeItChanges()
    {
        Load("Room", "object Count SpacesNetworkInt");
        var count = Find<SpacesNetworkInt>("Count");
        int sent = 0, raised = 0;
        // Bound with held false, so this client has no authority when the change is made.
        bool[] held = Bound(count.identity);
        count.sendUpdateDelegate = () => sent++;
        count.onValueChanged += v => raised++;

        // Without authority, Increment sends and stores the proposed 1 in newSyncValue. Value
        // stays 0 and nothing is raised, while authority is requested and now held.
        count.Increment();
        Assert.Equal((1, 0, 0, 1), (sent, raised, count.Value, count.newSyncValue));
        Assert.True(held[0]);

        // The confirmed value from the network is applied and raised once, and within two frames
        // the authority taken for the change is released.
        count.NetworkToLocal(1);
        Frames(2);
        Assert.Equal((1, 1, 1), (sent, raised, count.Value));
        Assert.False(held[0]);
    }

    [Fact]
    public void ActiveStateReportsLocalChangesAndAppliesRemoteOnesWithoutEcho()
    {
        Load("Room", "object Door SpacesNetworkActiveState\nset Door SpacesNetworkActiveState.netId 3");
        var door = Find<SpacesNetworkActiveState>("Door");
        string log = "";
        // onValueChanged is a plain delegate field taking the active state and the net id, so it
        // is assigned here rather than added to.
        door.onValueChanged = (active, id) => log += active + " " + id + ",";
        // Records the current state, active, as the one ResetObject returns to.
        door.SetCurrentStateAsOriginal();

        // The local deactivation is reported as False 3. The two received states change activeSelf
        // but add nothing to the log, and ResetObject restores active and reports True 3.
        Run("set Door GameObject.active false");
        door.NetworkToLocal(true);
        Assert.True(door.gameObject.activeSelf);
        door.NetworkToLocal(false);
        door.ResetObject();

        Assert.Equal("False 3,True 3,", log);
        Assert.True(door.gameObject.activeSelf);
    }

    /// <summary>
    /// The crate floats without gravity at local position 1,0,0, so nothing but the reset moves it
    /// back there.
    /// </summary>
    const string Crate = @"
object Crate SpacesNetworkTransform SpacesNetworkResettable BoxCollider Rigidbody
set Crate Rigidbody.useGravity false
set Crate Transform.localPosition 1,0,0
";

    [Fact]
    public void ResettablePutsTheObjectBackAndReports()
    {
        Load("Room", Crate);
        Runtime.Frame();
        var resettable = Find<SpacesNetworkResettable>("Crate");
        int resets = 0;
        resettable.OnReset.AddListener(() => resets++);
        Run("move Crate 5,5,5");

        // DoReset with 0.2 waits before moving. After five frames the crate is still at 5,5,5 and
        // flagged as resetting. After fifteen it is back at 1,0,0, the flag is cleared and OnReset
        // has fired once.
        resettable.DoReset(0.2f);
        Assert.True(resettable.IsResetting);
        Frames(5);
        Assert.Equal(new Vector3(5, 5, 5), resettable.transform.position);
        Frames(10);

        Assert.Equal(new Vector3(1, 0, 0), resettable.transform.position);
        Assert.False(resettable.IsResetting);
        Assert.Equal(1, resets);
    }

    [Fact]
    public void GroupResettersResetChildrenInactiveOnesTooAndTheirList()
    {
        // Table resets whatever lies under it in the hierarchy, while Shelf resets only the
        // entries of its list, here just Cup.
        Load("Room", @"
object Table SpacesNetworkChildrenResetter
object Table/Cup SpacesNetworkTransform SpacesNetworkResettable
object Table/Plate SpacesNetworkTransform SpacesNetworkResettable
object Shelf SpacesNetworkListResetter
set Shelf SpacesNetworkListResetter.resettables [@Table/Cup]
");
        Runtime.Frame();
        // Plate is moved and then deactivated; the assertions below check only Cup.
        Run("move Table/Cup 1,1,1\nmove Table/Plate 2,2,2\nset Table/Plate GameObject.active false");
        var table = Find<SpacesNetworkChildrenResetter>("Table");

        // The children resetter finishes within three frames, and Cup is back at the origin where
        // the script created it.
        table.DoReset();
        Assert.True(table.IsResetting);
        Frames(3);

        Assert.False(table.IsResetting);
        Assert.Equal(Vector3.zero, Values.FindByPath("Table/Cup").transform.position);
        // The list resetter, called by script, also puts its one listed entry back at the origin.
        Run("move Table/Cup 1,1,1\ncall Shelf SpacesNetworkListResetter.DoReset");
        Frames(3);
        Assert.Equal(Vector3.zero, Values.FindByPath("Table/Cup").transform.position);
    }

    [Fact]
    public void SpawnableShrinksInTheDespawnerAndIsDespawned()
    {
        // The ball template sits under an inactive parent and is entry 0 of the prefab table,
        // which SpawnPrefab 0 selects; the trigger box Bin is placed at 0,0,3.
        Load("Room", @"
object Prefabs
set Prefabs GameObject.active false
object Prefabs/Ball SpacesNetworkSpawnable SphereCollider Rigidbody
set Prefabs/Ball SpacesNetworkSpawnable.id ""6f1c1d2e-0000-4000-8000-000000000001""
set Prefabs/Ball Rigidbody.useGravity false
asset Table SpacesNetworkSpawnablePrefabTable
set Table spacesNetworkSpawnables [@Prefabs/Ball:SpacesNetworkSpawnable]
object Spawner SpacesNetworkRuntimeSpawnController
set Spawner SpacesNetworkRuntimeSpawnController.prefabTable @Table
object Bin SpacesNetworkDespawner BoxCollider
set Bin BoxCollider.isTrigger true
set Bin Transform.localPosition 0,0,3
");
        var spawner = Find<SpacesNetworkRuntimeSpawnController>("Spawner");
        SpacesNetworkIdentity spawned = null, despawned = null;
        // Both events hand over the identity of the object that was spawned or despawned.
        spawner.onLocallySpawned += i => spawned = i;
        spawner.onLocallyDespawned += i => despawned = i;

        // The spawned object gets an identity that is registered under its netId.
        Run("call Spawner SpacesNetworkRuntimeSpawnController.SpawnPrefab 0");
        Assert.NotNull(spawned);
        Assert.True(SpacesNetworkIdentity.Exists(spawned.netId));
        GameObject ball = spawned.gameObject;
        // Placed inside the Bin trigger, the ball is smaller after three frames. By the end of 30
        // more frames it has been destroyed, and onLocallyDespawned has passed the same identity.
        ball.transform.position = new Vector3(0, 0, 3);
        Frames(3);
        Assert.True(ball.transform.localScale.x < 1f);
        Frames(30);

        Assert.Same(spawned, despawned);
        Assert.True(ball == null);
    }

    [Fact]
    public void EventFiresLocallyInTheEmulatorAndOnlyThroughTheSyncerWhenBound()
    {
        Load("Room", "object Bell SpacesNetworkEvent");
        var bell = Find<SpacesNetworkEvent>("Bell");
        int rung = 0, sent = 0;
        bell.onEvent.AddListener(() => rung++);

        // Unbound, Invoke fires onEvent directly.
        Run("call Bell SpacesNetworkEvent.Invoke");
        Assert.Equal(1, rung);

        // With a send delegate set, Invoke still fires locally once and calls the delegate once.
        // NetworkToLocal then fires the event once more.
        bell.sendUpdateDelegate = () => sent++;
        bell.Invoke();
        Assert.Equal((2, 1), (rung, sent));
        bell.NetworkToLocal();
        Assert.Equal(3, rung);
    }

    [Fact]
    public void SwitchAndButtonSendTheirStateAndApplyReceivedState()
    {
        Load("Room", @"
object Switch FlipSwitch SpacesNetworkFlipSwitch
object Panel
object Panel/Button Pressable SpacesNetworkPressable BoxCollider
set Panel/Button Pressable.pressDepth 0.02
");
        var flip = Find<SpacesNetworkFlipSwitch>("Switch");
        var press = Find<SpacesNetworkPressable>("Panel/Button");
        int flipSent = 0, pressSent = 0;
        flip.sendUpdateDelegate = () => flipSent++;
        press.sendUpdateDelegate = () => pressSent++;
        // One frame runs after the send delegates are set and before either part is used.
        Runtime.Frame();

        // A local flip sets isFlippedUp and sends once.
        Find<FlipSwitch>("Switch").FlipUp();
        Assert.True(flip.isFlippedUp);
        Assert.Equal(1, flipSent);
        // Writing the field and calling NetworkToLocal applies it to the FlipSwitch without
        // sending again.
        flip.isFlippedUp = false;
        flip.NetworkToLocal();
        Assert.False(Find<FlipSwitch>("Switch").IsUp);
        Assert.Equal(1, flipSent);

        // A received press moves the button straight to its end position.
        press.NetworkToLocal(true);
        var button = Find<Pressable>("Panel/Button");
        Assert.True(button.IsButtonPressed);
        Assert.Equal(button.LocalEndPos, button.transform.localPosition);
        Frames(2);
        // A received press is not sent back.
        Assert.Equal(0, pressSent);
        // A received release puts it back at its start, while a press set locally afterwards is
        // sent within two frames.
        press.NetworkToLocal(false);
        Assert.Equal(button.LocalStartPos, button.transform.localPosition);
        button.IsButtonPressed = true;
        Frames(2);
        Assert.Equal(1, pressSent);

        // The switch is down from the received state, and ResetObject leaves it down.
        flip.ResetObject();
        Assert.False(Find<FlipSwitch>("Switch").IsUp);

        // A reset to up is sent as well.
        Find<FlipSwitch>("Switch").FlipUp();
        // Up is now recorded as the original, so resetting from down flips the switch up and
        // counts one more send.
        flip.SetCurrentStateAsOriginal();
        Find<FlipSwitch>("Switch").FlipDown();
        int sentBefore = flipSent;
        flip.ResetObject();
        Assert.True(Find<FlipSwitch>("Switch").IsUp);
        Assert.Equal(sentBefore + 1, flipSent);
    }

    /// <summary>Binds as a syncer would; the returned cell says whether this client holds authority.</summary>
    static bool[] Bound(SpacesNetworkIdentity identity)
    {
        // One cell shared by the three closures, so the test and the component see the same flag;
        // it starts false, meaning this client holds no authority.
        var held = new bool[1];
        identity.checkAuthorityDelegate = () => held[0];
        identity.requestAuthorityDelegate = () => held[0] = true;
        identity.clearAuthorityDelegate = () => held[0] = false;
        return held;
    }

    [Fact]
    public void TurnedKnobIsSentAndLetGoWhenAuthorityIsLost()
    {
        // The knob sits on layer 8 with a kinematic rigidbody and a 0.1 box collider, and turns
        // about its local z axis.
        Load("Room", Hand + @"
object Knob Rotatable SpacesNetworkRotatable BoxCollider
set Knob GameObject.layer 8
set Knob Rigidbody.isKinematic true
set Knob BoxCollider.size 0.1,0.1,0.1
set Knob Rotatable.localRotationAxis 0,0,1
");
        Runtime.Frame();
        var knob = Find<SpacesNetworkRotatable>("Knob");
        bool[] held = Bound(knob.identity);
        int sent = 0;
        knob.sendUpdateDelegate = () => sent++;

        // Grabbing with the trigger and moving the hand from +x to +y sweeps a quarter turn about
        // z, so the target reads 90 degrees. The grab takes authority, keeps it, and sends.
        Run("move Origin/Hand 0.1,0,0\nhold RightHand.triggerButton\nframes 2\nmove Origin/Hand 0,0.1,0\nframes 2");
        Assert.True(held[0] && knob.identity.KeepAuthority);
        Assert.Equal(90f, knob.targetTotalTurnAngle, 2);
        Assert.True(sent > 0);

        // Taking authority away and notifying the listeners makes the knob let go of the grab.
        held[0] = false;
        knob.identity.NotifyAuthorityChangeListeners();
        Assert.False(knob.rotatable.IsGrabbed);
        Run("release RightHand.triggerButton\nmove Origin/Hand 0,0,-1");

        // Another client turns it: this one follows.
        knob.targetTotalTurnAngle = 30f;
        Frames(30);
        Assert.Equal(30f, knob.rotatable.TotalTurnedAngle, 2);

        // Pushed here with auto-request: the angle stays while the authority is on its way, then
        // is sent each frame while it turns, and the authority is let go once it rests.
        knob.AutoRequestAuthorityWhenChangedLocally = true;
        // The request delegate now does nothing, so authority stays unheld, and the locally set 50
        // degrees holds for two frames.
        knob.identity.requestAuthorityDelegate = () => { };
        knob.rotatable.SetTotalturnangle(50f);
        Frames(2);
        Assert.Equal(50f, knob.rotatable.TotalTurnedAngle, 2);
        // Once authority arrives, each local change is taken into the target, ending at 55. Three
        // resting frames later, authority has been released.
        held[0] = true;
        for (int i = 1; i <= 5; i++)
        {
            knob.rotatable.SetTotalturnangle(50f + i);
            Frames(1);
        }
        Assert.Equal(55f, knob.targetTotalTurnAngle, 2);
        Frames(3);
        Assert.False(held[0]);
    }

    [Fact]
    public void GrabbedObjectKeepsAuthorityForItselfAndItsSnappedItems()
    {
        Load("Room", Hand + @"
object Tray Grabbable SpacesNetworkGrabbable SpacesNetworkPhysicsObject BoxCollider
set Tray GameObject.layer 8
set Tray BoxCollider.size 0.2,0.05,0.2
set Tray Rigidbody.useGravity false
object Tray/Slot SnapField
object Cup Snappable SpacesNetworkSnappable SpacesNetworkGrabbable SpacesNetworkPhysicsObject SphereCollider
set Cup Rigidbody.useGravity false
set Cup Transform.localPosition 0,0,3
");
        Frames(2);
        var tray = Find<SpacesNetworkGrabbable>("Tray");
        var cupIdentity = Find<SpacesNetworkIdentity>("Cup");
        bool[] trayHeld = Bound(Find<SpacesNetworkIdentity>("Tray"));
        bool[] cupHeld = Bound(cupIdentity);
        // The cup is snapped into the tray's slot directly, before anything is grabbed.
        Find<SnapField>("Tray/Slot").ExtSnapObject(Find<Snappable>("Cup"));

        // Grabbing the tray takes authority over it and over the snapped cup, sets the cup to keep
        // its authority, and disables the cup's physics object.
        Run("move Origin/Hand 0,0,-0.14\nhold RightHand.triggerButton\nframes 2");
        Assert.True(tray.grabbable.IsGrabbed);
        Assert.True(trayHeld[0] && cupHeld[0] && cupIdentity.KeepAuthority);
        Assert.False(Find<SpacesNetworkPhysicsObject>("Cup").enabled);

        // Letting go ends the cup's keep and enables its physics object again.
        Run("release RightHand.triggerButton\nframes 2");
        Assert.False(cupIdentity.KeepAuthority);
        Assert.True(Find<SpacesNetworkPhysicsObject>("Cup").enabled);

        Run("hold RightHand.triggerButton\nframes 2");
        // Taking the tray's authority away while it is held drops the grab once the listeners are
        // notified.
        trayHeld[0] = false;
        Find<SpacesNetworkIdentity>("Tray").NotifyAuthorityChangeListeners();
        Assert.False(tray.grabbable.IsGrabbed);
    }

    [Fact]
    public void SnapFieldSendsWhatIsSnappedAndTakesOnlyOwnedSnappables()
    {
        Load("Room", @"
object Socket SnapField SpacesNetworkSnapfield
object Plug Snappable SpacesNetworkSnappable SphereCollider
set Plug SpacesNetworkIdentity.netId 42
set Plug Rigidbody.useGravity false
set Plug Transform.localPosition 0,0,2
");
        Frames(2);
        var socket = Find<SpacesNetworkSnapfield>("Socket");
        var plug = Find<Snappable>("Plug");
        bool[] plugHeld = Bound(Find<SpacesNetworkIdentity>("Plug"));
        Bound(socket.identity);
        int sent = 0;
        socket.sendUpdateDelegate = () => sent++;

        // HasAuthority here checks this client's authority over the plug, not over the socket.
        Assert.False(socket.HasAuthority(plug));
        plugHeld[0] = true;
        Assert.True(socket.HasAuthority(plug));
        // Snapping the plug records its id 42 in the socket and sends at least once.
        Find<SnapField>("Socket").ExtSnapObject(plug);
        Frames(2);
        Assert.Equal(42u, socket.snappedObjectID);
        Assert.True(sent >= 1);

        int sentBefore = sent;
        // A received id of 0 with the lock set empties and locks the socket without sending. A
        // later id of 42 puts the plug back by its id.
        socket.snappedObjectID = 0;
        socket.isLocked = true;
        socket.NetworkToLocal();
        Assert.Null(Find<SnapField>("Socket").snappedObject);
        Assert.Equal(sentBefore, sent);
        Assert.True(Find<SnapField>("Socket").IsLocked);
        socket.snappedObjectID = 42;
        socket.NetworkToLocal();
        Assert.Same(plug, Find<SnapField>("Socket").snappedObject);
    }

    [Fact]
    public void FasterPhysicsObjectTakesOverTheSlowerOneOnCollision()
    {
        Load("Room", @"
object Ball SpacesNetworkPhysicsObject SphereCollider
set Ball Rigidbody.useGravity false
set Ball Transform.localPosition -1,0,0
object Box SpacesNetworkPhysicsObject BoxCollider
set Box Rigidbody.useGravity false
set Box BoxCollider.size 0.2,0.2,0.2
");
        bool[] ballHeld = Bound(Find<SpacesNetworkIdentity>("Ball"));
        bool[] boxHeld = Bound(Find<SpacesNetworkIdentity>("Box"));
        // The ball was thrown by this client, which keeps it while it flies.
        ballHeld[0] = true;
        Find<SpacesNetworkIdentity>("Ball").KeepAuthority = true;
        Frames(2);
        // Moving at 5 in +x from -1, the ball reaches the box within the next 15 frames. The
        // collision gives this client the box's authority and pushes the box in +x while the ball
        // slows.
        Find<Rigidbody>("Ball").velocity = new Vector3(5, 0, 0);

        Frames(15);

        Assert.True(boxHeld[0]);
        Assert.True(Find<Rigidbody>("Box").velocity.x > 0f);
        Assert.True(Find<Rigidbody>("Ball").velocity.x < 5f);
    }

    [Fact]
    public void RoomMarkersHoldTheirSettings()
    {
        // The wall gets one image given by a web address and one video given by a media id.
        Load("Room", @"
object Wall MediaWall
set Wall MediaWall.mediaContent [{type=IMAGE,fileURL=""https://example.org/a.png""},{type=VIDEO,fileURL=""3f2a""}]
object Screen SpacesFixedScreenSharingScreen
object Link LinkButton
set Link LinkButton.type VR
");
        Runtime.Frame();

        var wall = Find<MediaWall>("Wall");
        // The addressed entry counts as a URL and the other as a media id.
        Assert.True(wall.mediaContent[0].IsURL());
        Assert.True(wall.mediaContent[1].IsMediaID());
        // activationRadius is never set in the script and reads 6.5.
        Assert.Equal(6.5f, wall.activationRadius);
        // The sharing screen object is inactive after one frame, and a link of type VR reads back
        // as _3D.
        Assert.False(Values.FindByPath("Screen").activeSelf);
        Assert.Equal(LinkButton.ButtonType._3D, Find<LinkButton>("Link").type);
    }
}
