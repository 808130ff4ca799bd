/*
 * Drives the toolkit's set-up components through small scene scripts: each test builds a scene
 * with Load, advances the engine with Runtime.Frame, Runtime.Wait or Run commands, and asserts on
 * transforms, saved PlayerPrefs, UnityEvent listeners and log lines. In the scripts, object lines
 * create objects by path with components, set lines assign fields, and @Path refers to another
 * object in the scene. Rigs and Field are shared scene fragments that more than one test loads.
 * Each test also gets its own temporary data folder, so saved files never carry over from one test
 * to the next.
 */
using System.IO;
using Pritatec;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.XR;
using UnityEngine.XR.Management;
using Xunit;

/// <summary>
/// The toolkit's set-up parts: headset offsets, the VR/desktop switch, the physics rate, tags and
/// the small helpers, and snap fields and flip switches.
/// </summary>
public class ToolkitSetupTests : EngineTest
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test points the runtime's data folder
    /// at a fresh directory named with a new GUID.
    /// </summary>
    public ToolkitSetupTests()
    {
        Runtime.DataFolder = Path.Combine(Path.GetTempPath(), "spaces-tests-" + System.Guid.NewGuid().ToString("N"));
    }

    [Fact]
    public void HandAnchorTakesTheOffsetOfTheConnectedHeadset()
    {
        // The right-hand offset component holds one offset object per controller model; the second
        // model's field is null, which shows what happens when a connected model has no offset.
        Load("Kit", @"
object Offsets/Pico
set Offsets/Pico Transform.localPosition 0,0.01,0.02
object Offsets/Wave
set Offsets/Wave Transform.localPosition 0,0,0.05
set Offsets/Wave Transform.localRotation 30,0,0
object Hand/Anchor
object Offset ControllerOffset
set Offset ControllerOffset.hand Right
set Offset ControllerOffset.handAnchor @Hand/Anchor
set Offset ControllerOffset.picoHandOffset @Offsets/Pico
set Offset ControllerOffset.oculusHandOffset null
set Offset ControllerOffset.waveHandOffset @Offsets/Wave
");
        // One frame lets the component start before any device is reported.
        Runtime.Frame();
        Transform anchor = Values.FindByPath("Hand/Anchor").transform;

        // A left-hand controller is ignored because the component serves the right hand, so the
        // anchor stays at zero.
        Run("device LeftHand \"PICO 4 Controller\"");
        Assert.Equal(Vector3.zero, anchor.localPosition);
        Run("device RightHand \"PICO 4 Controller\"");
        Assert.Equal(new Vector3(0, 0.01f, 0.02f), anchor.localPosition);
        // This model's offset field is null, so the anchor keeps the offset applied last instead
        // of resetting to zero.
        Run("device RightHand \"Oculus Touch Controller\"");
        Assert.Equal(new Vector3(0, 0.01f, 0.02f), anchor.localPosition);
        // The third model copies both position and rotation from its offset object, and the 30
        // degree tilt shows up as the anchor's local x angle.
        Run("device RightHand \"HTC Vive Focus 3\"");
        Assert.Equal(new Vector3(0, 0, 0.05f), anchor.localPosition);
        Assert.Equal(30f, anchor.localEulerAngles.x, 2);
    }

    /// <summary>
    /// Two player rigs and a switcher: the VR rig starts inactive at (2,0,3), and only the desktop
    /// head carries an AudioListener, so the tests can watch the listener follow the active rig.
    /// </summary>
    const string Rigs = @"
object Rigs/Desktop MovementModeSelector
object Rigs/Desktop/Head AudioListener
object Rigs/VR
set Rigs/VR GameObject.active false
set Rigs/VR Transform.localPosition 2,0,3
object Rigs/VR/Head
object Switcher XRDesktopSwitcher
set Switcher XRDesktopSwitcher.initializeXrOnStartup true
set Switcher XRDesktopSwitcher.localPlayerDesktop @Rigs/Desktop
set Switcher XRDesktopSwitcher.localPlayerHeadDesktop @Rigs/Desktop/Head
set Switcher XRDesktopSwitcher.localPlayerVR @Rigs/VR
set Switcher XRDesktopSwitcher.localPlayerHeadVR @Rigs/VR/Head
";

    [Fact]
    public void SwitcherMovesBetweenDesktopAndVRAndRemembersTheChoice()
    {
        Load("Kit", Rigs);
        var switcher = Find<XRDesktopSwitcher>("Switcher");
        string log = "";
        switcher.OnSwitchToVR.AddListener(() => log += "vr,");
        switcher.OnSwitchToDesktop.AddListener(() => log += "desktop,");
        // Two frames let the switcher run its startup; with no headset reported it settles on
        // desktop, fires OnSwitchToDesktop once and saves that the first run has passed.
        Runtime.Frame();
        Runtime.Frame();
        Assert.False(switcher.IsVRActive);
        Assert.Equal(0, PlayerPrefs.GetInt("isFirstRun", 1));

        // Once a head device is reported, the toggle can reach VR and start an XR loader.
        Run("device Head Headset\ncall Switcher XRDesktopSwitcher.ToggleMode\nframes 2");
        Assert.True(switcher.IsVRActive);
        Assert.False(Values.FindByPath("Rigs/Desktop").activeSelf);
        Assert.True(Values.FindByPath("Rigs/VR").activeSelf);
        // The switch moves the single listener from the desktop head to the VR head.
        Assert.NotNull(Find<AudioListener>("Rigs/VR/Head"));
        Assert.Null(Find<AudioListener>("Rigs/Desktop/Head"));
        Assert.NotNull(XRGeneralSettings.Instance.Manager.activeLoader);
        Assert.Equal(1, PlayerPrefs.GetInt("isVRActive"));

        Run("call Switcher XRDesktopSwitcher.ToggleMode\nframes 2");
        Assert.False(switcher.IsVRActive);
        Assert.True(Values.FindByPath("Rigs/Desktop").activeSelf);
        // Back on desktop, the desktop rig takes the VR rig's x and z, at the height of 0.85 that
        // the assertion expects.
        Assert.Equal(new Vector3(2, 0.85f, 3), Values.FindByPath("Rigs/Desktop").transform.position);
        Assert.NotNull(Find<AudioListener>("Rigs/Desktop/Head"));
        Assert.Null(XRGeneralSettings.Instance.Manager.activeLoader);
        Assert.Equal(0, PlayerPrefs.GetInt("isVRActive"));
        // The log starts with desktop because the startup switch fired before either toggle.
        Assert.Equal("desktop,vr,desktop,", log);
    }

    [Fact]
    public void SwitcherStaysOnDesktopWithoutAHeadsetEvenIfVRWasChosen()
    {
        // These saved prefs describe an earlier run in which VR was chosen.
        PlayerPrefs.SetInt("isFirstRun", 0);
        PlayerPrefs.SetInt("isVRActive", 1);

        Load("Kit", Rigs);
        Runtime.Frame();
        Runtime.Frame();

        // Without a headset the saved choice is overridden, the pref is rewritten to 0, and the
        // desktop rig is reported as the local player.
        Assert.False(Find<XRDesktopSwitcher>("Switcher").IsVRActive);
        Assert.Equal(0, PlayerPrefs.GetInt("isVRActive"));
        Assert.Same(Values.FindByPath("Rigs/Desktop"), XRDesktopSwitcher.Instance.getLocalPlayer());

        // Switched to VR all the same: the XR start fails, says so and the switch completes.
        int toVR = 0;
        Find<XRDesktopSwitcher>("Switcher").OnSwitchToVR.AddListener(() => toVR++);
        // Three frames give the failed XR start time to log its error; OnSwitchToVR still fires
        // exactly once.
        Run("call Switcher XRDesktopSwitcher.ToggleMode\nframes 3");
        Assert.Contains(Runtime.Log, l => l.StartsWith("[Error] Initializing XR Failed"));
        Assert.Equal(1, toVR);
    }

    [Fact]
    public void PhysicsRateFollowsTheDisplayRefreshRate()
    {
        // SetFixedTimeStep leaves the default 0.02 s step untouched for the first 0.9 s.
        Load("Kit", "object Step SetFixedTimeStep");
        Runtime.Wait(0.9f);
        Assert.Equal(0.02f, Time.fixedDeltaTime);

        Runtime.Wait(0.2f);

        // By 1.1 s the step has become the reciprocal of the display refresh rate, 1/60 s in this
        // runtime.
        Assert.Equal(1f / 60f, Time.fixedDeltaTime);
    }

    [Fact]
    public void ObjectsAreToldApartByTagAsset()
    {
        // One tag asset and two identified objects; only Lock is given the asset.
        Load("Kit", "asset Key IdentificationTag\nobject Lock Identification\nobject Other Identification");

        Run("call Lock Identification.SetIdentificationTag @Key");

        Assert.Same(Asset<IdentificationTag>("Key"), Find<Identification>("Lock").ID);
        // Other keeps an ID of its own, so an object that was given no asset does not match Lock.
        Assert.NotSame(Find<Identification>("Lock").ID, Find<Identification>("Other").ID);
        // These tag names are fixed strings that must match the tags used in scenes, such as the
        // IndexFinger tag set in the flip switch test.
        Assert.Equal(("Hand", "IndexFinger", "Teleport", "Reset"), (TagData.handTag, TagData.indexFingerTag, TagData.teleport, TagData.reset));
    }

    [Fact]
    public void ToggleAlternatesItsTwoEvents()
    {
        Load("Kit", "object Lamp Pritatec.Toggle");
        var toggle = Find<Pritatec.Toggle>("Lamp");
        string log = "";
        toggle.stateA.AddListener(() => log += "A");
        toggle.stateB.AddListener(() => log += "B");

        // Trace: three toggles give A, B, A; SetStateA adds A and the next toggle gives B;
        // SetStateB adds B and the next toggle gives A. The log reads ABAABBA, so each toggle
        // flips away from the state that was set last.
        Run("call Lamp Pritatec.Toggle.DoToggle\ncall Lamp Pritatec.Toggle.DoToggle\ncall Lamp Pritatec.Toggle.DoToggle");
        toggle.SetStateA();
        toggle.DoToggle();
        toggle.SetStateB();
        toggle.DoToggle();

        Assert.Equal("ABAABBA", log);
    }

    [Fact]
    public void PingPongMovesBetweenTwoPointsUntilStopped()
    {
        // The mesh travels between A at the origin and B one unit along x.
        Load("Kit", @"
object A
object B
set B Transform.localPosition 1,0,0
object Mover PingPong
object Mesh
set Mover PingPong.mesh @Mesh
set Mover PingPong.a @A
set Mover PingPong.b @B
");
        Transform mesh = Values.FindByPath("Mesh").transform;

        // The mesh covers one unit per second: halfway at 0.5 s, at B at 1 s, and halfway back at
        // 1.5 s.
        Runtime.Wait(0.5f);
        Assert.Equal(0.5f, mesh.position.x, 1);
        Runtime.Wait(0.5f);
        Assert.Equal(1f, mesh.position.x, 2);
        Runtime.Wait(0.5f);
        Assert.Equal(0.5f, mesh.position.x, 1);

        // Once SetStopMotion is true, the mesh stays exactly where it was.
        Find<PingPong>("Mover").SetStopMotion = true;
        float stopped = mesh.position.x;
        Runtime.Wait(0.3f);
        Assert.Equal(stopped, mesh.position.x);
    }

    /// <summary>
    /// Added to the Hand fragment, whose Origin/Hand object the move commands steer. The 0.4 m
    /// trigger box centred at x = 1 spans 0.8 to 1.2 in x and -0.2 to 0.2 in y and z. The grabbable
    /// plug rests at the origin without gravity.
    /// </summary>
    const string Field = Hand + @"
object Socket SnapField BoxCollider
set Socket BoxCollider.isTrigger true
set Socket BoxCollider.size 0.4,0.4,0.4
set Socket Transform.localPosition 1,0,0
object Plug Snappable SphereCollider
set Plug GameObject.layer 8
set Plug SphereCollider.radius 0.05
set Plug Rigidbody.useGravity false
set Plug Grabbable.attachEaseInTime 0.1
";

    /// <summary>
    /// Advances the runtime n frames; an n of zero or less does nothing.
    /// </summary>
    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Runtime.Frame();
    }

    [Fact]
    public void ReleasedInsideAFieldSnapsAndGrabbingTakesItOut()
    {
        Load("Kit", Field);
        Runtime.Frame();
        var socket = Find<SnapField>("Socket");
        var plug = Find<Snappable>("Plug");
        string log = "";
        socket.OnItemPlaced.AddListener(() => log += "placed,");
        socket.OnItemRemoved.AddListener(() => log += "removed,");

        // The hand grabs the plug near the origin, carries it to (1.1, 0.05), which lies inside
        // the socket box, and lets go.
        Run("move Origin/Hand 0,0,-0.08\nhold RightHand.triggerButton\nframes 2\nmove Origin/Hand 1.1,0.05,-0.08\nframes 2\nrelease RightHand.triggerButton");
        Frames(2);
        Assert.Same(plug, socket.snappedObject);
        Assert.Same(socket, plug.CurrentSnapField);
        // Right after release the plug is still easing toward the socket, over its 0.1 s ease-in
        // time.
        Assert.True(plug.Grabbable.IsEasingIn);
        Frames(5);
        Assert.False(plug.Grabbable.IsEasingIn);
        // Once eased in, the plug sits at the socket centre and is kinematic, so forces no longer
        // move it.
        Assert.Equal(new Vector3(1, 0, 0), plug.transform.position);
        Assert.True(Find<Rigidbody>("Plug").isKinematic);

        // Grabbing it from the socket and carrying it to x = 3, outside the box, unsnaps it and
        // fires OnItemRemoved.
        Run("move Origin/Hand 1,0,-0.08\nhold RightHand.triggerButton\nframes 2\nmove Origin/Hand 3,0,-0.08\nframes 2\nrelease RightHand.triggerButton");
        Frames(2);
        Assert.Null(socket.snappedObject);
        Assert.Null(plug.CurrentSnapField);
        Assert.Equal("placed,removed,", log);
    }

    [Fact]
    public void FieldTakesOnlyValidObjectsAndKeepsItsObjectWhenLocked()
    {
        // A second plug floats inside the socket box at x = 1.1, ready to test replacement.
        Load("Kit", Field + "object Plug2 Snappable SphereCollider\nset Plug2 Rigidbody.useGravity false\nset Plug2 Transform.localPosition 1.1,0,0\n");
        Runtime.Frame();
        var socket = Find<SnapField>("Socket");
        var plug = Find<Snappable>("Plug");

        // Not this client's object: not taken.
        plug.HasNetworkAuthorityDelegate = () => false;
        // The release happens at the socket centre, yet the field refuses the plug because its
        // authority check returns false.
        Run("move Origin/Hand 0,0,-0.08\nhold RightHand.triggerButton\nframes 2\nmove Origin/Hand 1,0,-0.08\nframes 2\nrelease RightHand.triggerButton");
        Frames(2);
        Assert.Null(socket.snappedObject);

        // Snapped, then locked: the hand can't take it out, and another object is not taken.
        plug.HasNetworkAuthorityDelegate = null;
        // With the delegate cleared, ExtSnapObject snaps the plug directly, without a hand.
        socket.ExtSnapObject(plug);
        socket.IsLocked = true;
        // Snapping the same object again while locked leaves the snapped object as it is.
        socket.ExtSnapObject(plug);
        Run("move Origin/Hand 1,0,-0.08\nframes 3\nhold RightHand.triggerButton\nframes 2\nmove Origin/Hand 3,0,-0.08\nframes 2\nrelease RightHand.triggerButton\nframes 2");
        Assert.Same(plug, socket.snappedObject);
        // The locked field keeps the plug, and the hand's grab never takes hold.
        Assert.False(plug.Grabbable.IsGrabbed);

        socket.IsLocked = false;
        // SnapObjectRemote swaps in the second plug, and the first plug no longer points at the
        // field.
        socket.SnapObjectRemote(Find<Snappable>("Plug2"));
        Assert.Same(Find<Snappable>("Plug2"), socket.snappedObject);
        Assert.Null(plug.CurrentSnapField);
    }

    [Fact]
    public void SwitchFlipsOnTouchAndClick()
    {
        // A trigger switch at the origin and a kinematic fingertip tagged IndexFinger, which
        // starts 1 m behind it.
        Load("Kit", @"
object Switch FlipSwitch BoxCollider
set Switch BoxCollider.isTrigger true
set Switch BoxCollider.size 0.1,0.1,0.1
object Finger SphereCollider Rigidbody
set Finger GameObject.tag ""IndexFinger""
set Finger SphereCollider.radius 0.01
set Finger Rigidbody.isKinematic true
set Finger Transform.localPosition 0,0,-1
");
        Runtime.Frame();
        var flipSwitch = Find<FlipSwitch>("Switch");
        string log = "";
        flipSwitch.onFlipUp.AddListener(() => log += "up,");
        flipSwitch.onFlipDown.AddListener(() => log += "down,");
        // The switch starts down, tilted 20 degrees about x.
        Assert.Equal(20f, flipSwitch.transform.localEulerAngles.x, 2);

        // Moving the finger into the trigger flips the switch up; the angle then reads 340, which
        // is minus 20.
        Run("move Finger 0,0,0\nframes 3");
        Assert.True(flipSwitch.IsUp);
        Assert.Equal(340f, flipSwitch.transform.localEulerAngles.x, 2);
        // A mouse click flips it back down and fires onFlipDown.
        Run("mouse Switch");
        Assert.False(flipSwitch.IsUp);
        Assert.Equal("up,down,", log);
    }
}
