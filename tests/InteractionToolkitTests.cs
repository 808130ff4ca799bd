/*
 * Drives the XR interaction components as the host drives them: LoadWithHand prefixes each scene
 * with the Hand script and runs one frame, and tests then move the right-hand controller, hold and
 * release its buttons and step frames. The checks cover controller events, which interactable is
 * hovered, grabbing and throwing, push and sprite buttons, knobs, rotary switches, drawers, pulled
 * rails, returning objects and a head blackout. Haptic results are read back from the right-hand
 * device as the amplitude of its last impulse, compared with fractions of 3999. Every value is
 * derived from frame stepping, so the number of frames between a move and an assert matters.
 */
using Pritatec;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.XR;
using Xunit;

/// <summary>
/// The interaction toolkit driven as the host drives it: a right-hand XR controller (a trigger
/// sphere on a kinematic body) is moved with "move" and its buttons pressed with "hold"/"release".
/// </summary>
public class InteractionToolkitTests : EngineTest
{
    /// <summary>
    /// Looked up again on every access, so it always returns the controller of the scene loaded
    /// last.
    /// </summary>
    static SYLERIX_XR_Controller Controller => Find<SYLERIX_XR_Controller>("Origin/Hand");

    static void LoadWithHand(string scene)
    {
        // The hand lines come first, so a scene's own "set Origin/Hand" lines change objects that
        // already exist; the frame afterwards lets setup run before listeners are added.
        Load("Kit", Hand + scene);
        Runtime.Frame();
    }

    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Runtime.Frame();
    }

    /// <summary>
    /// The last impulse sent to the right-hand device; tests compare its amplitude to three decimal
    /// places.
    /// </summary>
    static float LastHaptic() => InputDevices.GetDeviceAtXRNode(XRNode.RightHand).device.lastHaptic.amplitude;

    [Fact]
    public void ControllerRaisesDownAndUpPerButton()
    {
        LoadWithHand("");
        string log = "";
        Controller.OnTriggerDown += () => log += "trigger down,";
        Controller.OnTriggerUp += () => log += "trigger up,";
        Controller.OnGripDown += () => log += "grip down,";
        Controller.OnPrimaryButtonDown += () => log += "primary down,";
        Controller.OnMenuButtonUp += () => log += "menu up,";

        // Only subscribed events add to the log, so the grip and primary releases and the menu
        // press leave no entry; the expected string also fixes the order of the events.
        Run("hold RightHand.triggerButton\nframes 3\nrelease RightHand.triggerButton\nframes 1\nkey RightHand.gripButton\nkey RightHand.primaryButton\nkey RightHand.menuButton\nframes 1");

        Assert.Equal("trigger down,trigger up,grip down,primary down,menu up,", log);
    }

    /// <summary>
    /// Both boxes sit at the origin on layer 8; only High is a trigger, and it has the higher
    /// priority (5 against 1).
    /// </summary>
    const string TwoBoxes = @"
object Low Grabbable BoxCollider
set Low GameObject.layer 8
set Low Rigidbody.isKinematic true
set Low Grabbable.interactionPriority 1
object High Pressable BoxCollider
set High GameObject.layer 8
set High BoxCollider.isTrigger true
set High Pressable.interactionPriority 5
";

    [Fact]
    public void HandHoversTheHighestPriorityAndLetsGoSixStepsAfterContact()
    {
        LoadWithHand(TwoBoxes);
        var high = Find<Pressable>("High");
        int hoverEnds = 0;
        high.OnHoverEndEvent.AddListener(() => hoverEnds++);

        Run("move Origin/Hand 0,0,0");
        Frames(2);
        // The hand overlaps both boxes, and the one with the higher priority is chosen while the
        // other is not hovered.
        Assert.Same(high, Controller.touchedInteractable);
        Assert.True(high.IsHovered);
        Assert.False(Find<Grabbable>("Low").IsHovered);

        Run("move Origin/Hand 0,0,-1");
        Frames(4);
        // Four frames after the hand moves away, the touch is still held; it is cleared only after
        // two more, six frames in all, and the hover end fires once.
        Assert.Same(high, Controller.touchedInteractable);
        Frames(2);
        Assert.Null(Controller.touchedInteractable);
        Assert.Equal(1, hoverEnds);
    }

    /// <summary>
    /// A 0.1 radius ball at the origin without gravity, with a 0.1 s attach ease; the hand hides
    /// its render model while it holds something.
    /// </summary>
    const string Ball = @"
object Ball Grabbable SphereCollider
set Ball GameObject.layer 8
set Ball Transform.localPosition 0,0,0
set Ball SphereCollider.radius 0.1
set Ball Rigidbody.useGravity false
set Ball Grabbable.attachEaseInTime 0.1
set Origin/Hand SYLERIX_XR_Controller.hideOnGrab true
object Origin/Hand/Model MeshRenderer
set Origin/Hand SYLERIX_XR_Controller.renderModel @Origin/Hand/Model
";

    [Fact]
    public void GrabbedObjectFollowsTheHandAndIsThrownOnRelease()
    {
        LoadWithHand(Ball);
        var ball = Find<Grabbable>("Ball");
        int grabs = 0, releases = 0;
        Controller.OnGrab.AddListener(() => grabs++);
        Controller.OnRelease.AddListener(() => releases++);

        Run("move Origin/Hand 0,0,-0.12\nhold RightHand.triggerButton");
        Frames(2);
        Assert.True(ball.IsGrabbed);
        // While held, the ball is made kinematic and the hand model is hidden.
        Assert.True(Find<Rigidbody>("Ball").isKinematic);
        Assert.False(Find<MeshRenderer>("Origin/Hand/Model").enabled);

        Run("move Origin/Hand 1,0,-0.12");
        Frames(5);
        // The grab keeps the offset from the hand: the hand sits 0.12 behind the ball, so at hand
        // (1, 0, -0.12) the ball is at (1, 0, 0) once the ease-in is over.
        Assert.Equal(new Vector3(1, 0, 0), ball.transform.position);

        Run("release RightHand.triggerButton\nmove Origin/Hand 1.02,0,-0.12");
        Runtime.Frame();
        Assert.False(ball.IsGrabbed);
        Assert.False(Find<Rigidbody>("Ball").isKinematic);
        // The hand moved 0.02 in the frame of the release, and that motion is passed on as a
        // forward x velocity when the ball is let go.
        Assert.True(Find<Rigidbody>("Ball").velocity.x > 0.5f);
        Assert.True(Find<MeshRenderer>("Origin/Hand/Model").enabled);
        Assert.Equal((1, 1), (grabs, releases));
    }

    [Fact]
    public void GrabGraceTimesBothWays()
    {
        LoadWithHand(Ball);
        var ball = Find<Grabbable>("Ball");
        // Trigger pressed away from the object, then touching it within 0.5 s grabs it.
        Run("hold RightHand.triggerButton");
        Frames(10);
        Run("move Origin/Hand 0,0,-0.12");
        Frames(2);
        Assert.True(ball.IsGrabbed);
        Run("release RightHand.triggerButton");
        // Releasing and waiting between phases resets the grab state before the next case starts.
        Frames(2);

        // Pressed longer than 0.5 s before touching: no grab.
        Run("move Origin/Hand 0,0,-1");
        Frames(10);
        Run("hold RightHand.triggerButton");
        Frames(30);
        Run("move Origin/Hand 0,0,-0.12");
        Frames(3);
        Assert.False(ball.IsGrabbed);
        Run("release RightHand.triggerButton");
        Frames(2);

        // Contact just lost: the object is still grabbed within 0.1 s.
        Run("move Origin/Hand 0,0,-1");
        Runtime.Frame();
        Run("hold RightHand.triggerButton");
        Frames(2);
        Assert.True(ball.IsGrabbed);
    }

    // A finger (tagged IndexFinger) 6 cm ahead of the hand, pressing along +z.
    const string Finger = @"
asset Click AudioClip
set Origin/Hand GameObject.tag ""Hand""
set Origin/Hand SphereCollider.radius 0.06
object Origin/Hand/Finger SphereCollider
set Origin/Hand/Finger GameObject.tag ""IndexFinger""
set Origin/Hand/Finger SphereCollider.radius 0.01
set Origin/Hand/Finger Transform.localPosition 0,0,0.06
";

    /// <summary>
    /// The 0.1 box centred at the origin puts the front face at z -0.05; the press depth is 0.02,
    /// and a layer mask of -1 accepts every layer.
    /// </summary>
    const string PushButton = Finger + @"
object Panel
object Panel/Button Pressable BoxCollider AudioSource
set Panel/Button GameObject.layer 8
set Panel/Button BoxCollider.isTrigger true
set Panel/Button BoxCollider.size 0.1,0.1,0.1
set Panel/Button Pressable.pressDepth 0.02
set Panel/Button Pressable.layerMask -1
set Panel/Button AudioSource.clip @Click
";

    /// <summary>Puts the finger tip centre at this z (the button's front face is at -0.05).</summary>
    static void FingerAt(float z) => Run("move Origin/Hand 0,0," + (z - 0.06f).ToString(System.Globalization.CultureInfo.InvariantCulture));

    [Fact]
    public void FingerPressesTheButtonAtFivePercentAndReleasesPastFifteen()
    {
        LoadWithHand(PushButton);
        var button = Find<Pressable>("Panel/Button");
        string log = "";
        button.OnButtonPressed.AddListener(() => log += "pressed,");
        button.OnButtonReleased.AddListener(() => log += "released,");

        // A tip centred at -0.045 with radius 0.01 spans -0.055 to -0.035, so it is just touching
        // the front face at -0.05.
        FingerAt(-0.045f);
        Frames(2);
        FingerAt(-0.045f + 0.0185f);
        Frames(2);
        Assert.Equal("", log);
        // The press needs at least 95% of the 0.02 depth (0.019): 0.0185 is short of it, and
        // 0.0195 presses, pulses and plays the click.
        FingerAt(-0.045f + 0.0195f);
        Frames(2);
        Assert.Equal("pressed,", log);
        Assert.Equal(2500 / 3999f, LastHaptic(), 3);
        Assert.True(Find<AudioSource>("Panel/Button").isPlaying);

        FingerAt(-0.045f + 0.0175f);
        Frames(2);
        Assert.Equal("pressed,", log);
        // The release needs the depth to fall below 85% (0.017): 0.0175 stays pressed, and 0.016
        // releases.
        FingerAt(-0.045f + 0.016f);
        Frames(2);
        Assert.Equal("pressed,released,", log);

        // A finger that entered deep and draws back past the press depth leaves it at rest.
        FingerAt(-0.5f);
        Frames(20);
        // The jump from -0.5 to -0.02 puts the finger past the face in one frame; drawing it back
        // to -0.05 raises no event and leaves the button at its start position.
        FingerAt(-0.02f);
        Frames(2);
        FingerAt(-0.05f);
        Frames(2);
        Assert.Equal("pressed,released,", log);
        Assert.Equal(button.LocalStartPos, button.transform.localPosition);
    }

    [Fact]
    public void LockedButtonStaysDownUntilReleasedFromLock()
    {
        LoadWithHand(PushButton + "set Panel/Button Pressable.lockAtPressedState true\n");
        var button = Find<Pressable>("Panel/Button");

        FingerAt(-0.045f);
        Frames(2);
        // -0.025 is 0.02 past the touch point, the full press depth, so the button locks;
        // withdrawing the finger does not release it.
        FingerAt(-0.025f);
        Frames(2);
        FingerAt(-0.5f);
        Frames(20);
        Assert.True(button.IsButtonPressed);
        Assert.True(button.ButtonIsLockedOnPressedState);

        button.ReleaseFromLockedState();
        Frames(20);
        Assert.False(button.IsButtonPressed);
        Assert.Equal(button.LocalStartPos, button.transform.localPosition);

        // A mouse press on a lock-at-pressed button locks it again.
        Run("mouse Panel/Button");
        Assert.True(button.IsButtonPressed);
        Assert.True(button.ButtonIsLockedOnPressedState);
    }

    [Fact]
    public void ClickedButtonPressesAndSpringsBack()
    {
        LoadWithHand(PushButton);
        var button = Find<Pressable>("Panel/Button");
        int released = 0;
        button.OnButtonReleased.AddListener(() => released++);

        Run("mouse Panel/Button");
        Assert.True(button.IsButtonPressed);
        // Twenty frames later the mouse-pressed button has sprung back, and the release event
        // fired once.
        Frames(20);

        Assert.False(button.IsButtonPressed);
        Assert.Equal(1, released);
    }

    /// <summary>
    /// A 0.2 by 0.2 sprite button with 0.02 of travel; the background turns blue while highlighted
    /// and red when clicked.
    /// </summary>
    const string SpriteButton = Finger + @"
object Btn VRButton SpriteRenderer AudioSource
object Btn/Touch SpriteRenderer
set Btn VRButton.touchSpriteRenderer @Btn/Touch
set Btn SpriteRenderer.size 0.2,0.2
set Btn VRButton.maxButtonHeight 0.02
set Btn VRButton.highlightColor 0,0,1
set Btn VRButton.clickedColor 1,0,0
set Btn AudioSource.clip @Click
";

    [Fact]
    public void VRButtonClicksWhenTheFingerReachesTheBackground()
    {
        LoadWithHand(SpriteButton);
        var button = Find<VRButton>("Btn");
        var background = Find<SpriteRenderer>("Btn");
        int clicks = 0;
        button.OnClick.AddListener(() => clicks++);

        FingerAt(-0.06f);
        Frames(2);
        FingerAt(-0.02f);
        Frames(2);
        // A touch that does not reach the background only highlights the button.
        Assert.Equal(Color.blue, background.color);
        Assert.Equal(0, clicks);

        // 0.005 carries the tip past the background plane at z 0, which clicks once, tints the
        // background red, pulses and plays the clip.
        FingerAt(0.005f);
        Frames(8);
        Assert.Equal(1, clicks);
        Assert.Equal(Color.red, background.color);
        Assert.Equal(1000 / 3999f, LastHaptic(), 3);
        Assert.True(Find<AudioSource>("Btn").isPlaying);

        // Easing back to 0 without leaving the button does not click it again.
        FingerAt(0f);
        Frames(2);
        Assert.Equal(1, clicks);

        // A mouse press clicks at once and raises OnClick like a finger.
        Run("mouse Btn");
        Assert.Equal(2, clicks);

        // Disabled while springing back after a click, enabled and clicked again: it springs back.
        FingerAt(-0.5f);
        Frames(20);
        Run("mouse Btn\nset Btn GameObject.active false\nset Btn GameObject.active true\nmouse Btn");
        Frames(20);
        // IsClicked is false again once the 20 frames after the toggle and the second click have
        // run.
        Assert.False(button.IsClicked);

        // A finger that left while the button was not interactable no longer presses it from behind.
        FingerAt(-0.06f);
        Frames(2);
        // The finger leaves while the button is not interactable; the final assert checks the
        // total number of clicks after the finger is then pushed straight to just past the
        // background.
        button.IsInteractable = false;
        FingerAt(-0.5f);
        Frames(2);
        button.IsInteractable = true;
        FingerAt(0.005f);
        Frames(2);
        Assert.Equal(4, clicks);
    }

    [Fact]
    public void CanvasButtonClicksOnPointerDown()
    {
        LoadWithHand(@"
object EventSystem EventSystem
object Canvas/Btn VRUIButton Image
object Canvas/Btn/Touch Image
set Canvas/Btn VRUIButton.bgImage @Canvas/Btn
set Canvas/Btn VRUIButton.touchSpriteImage @Canvas/Btn/Touch
set Canvas/Btn VRUIButton.clickedColor 1,0,0
");
        var button = Find<VRUIButton>("Canvas/Btn");
        int clicks = 0;
        button.OnClick.AddListener(() => clicks++);

        // A canvas button clicks on pointer down and takes its clicked colour.
        Run("mouse Canvas/Btn");

        Assert.Equal(1, clicks);
        Assert.Equal(Color.red, Find<UnityEngine.UI.Image>("Canvas/Btn").color);
        button.IsInteractable = false;
        Run("mouse Canvas/Btn");
        // While not interactable, a mouse press adds no click.
        Assert.Equal(1, clicks);
    }

    /// <summary>
    /// A kinematic knob that turns about its local z axis, limited to 0 to 90 degrees.
    /// </summary>
    const string Knob = @"
object Knob Rotatable BoxCollider
set Knob GameObject.layer 8
set Knob Rigidbody.isKinematic true
set Knob BoxCollider.size 0.1,0.1,0.1
set Knob Rotatable.useLimits true
set Knob Rotatable.lowerLimit 0
set Knob Rotatable.upperLimit 90
set Knob Rotatable.localRotationAxis 0,0,1
";

    /// <summary>
    /// Moves the hand there, holds the trigger and waits two frames, enough for the grab to take
    /// effect.
    /// </summary>
    static void GrabAt(string position)
    {
        Run("move Origin/Hand " + position + "\nhold RightHand.triggerButton");
        Frames(2);
    }

    [Fact]
    public void KnobTurnsWithTheHandWithinItsLimits()
    {
        // The Substring keeps only Ball's hand lines (hide on grab, render model) without the
        // ball; the override keeps the model visible, as the next asserts check.
        LoadWithHand(Knob + Ball.Substring(Ball.IndexOf("set Origin/Hand")) + "set Knob Rotatable.dontHideOnGrabOverride true\n");
        var knob = Find<Rotatable>("Knob");
        string log = "";
        knob.OnUpperLimitReached.AddListener(() => log += "upper,");
        knob.OnLowerLimitReached.AddListener(() => log += "lower,");
        int changes = 0;
        knob.OnTurnAngleChanged.AddListener(() => changes++);

        GrabAt("0.1,0,0");
        Assert.True(knob.IsGrabbed);
        Assert.True(Find<MeshRenderer>("Origin/Hand/Model").enabled);
        Run("move Origin/Hand 0.1,0.1,0");
        Frames(1);
        // The angle is taken about the knob's z axis from its centre: the grab at (0.1, 0) is 0
        // degrees, and (0.1, 0.1) lies at atan(1) = 45 degrees.
        Assert.Equal(45f, knob.TotalTurnedAngle, 2);
        Run("move Origin/Hand -0.1,0,0");
        Frames(1);
        // (-0.1, 0) lies at 180 degrees, but the turn is clamped at the upper limit of 90, which
        // raises the upper event.
        Assert.Equal(90f, knob.TotalTurnedAngle, 2);
        Assert.Equal(90f, knob.transform.localEulerAngles.z, 1);
        Run("move Origin/Hand 0.1,0,0");
        Frames(1);
        // Going back to (0.1, 0) returns the knob to 0 and raises the lower event.
        Assert.Equal(0f, knob.TotalTurnedAngle, 2);

        Assert.Equal("upper,lower,", log);
        Assert.True(changes >= 3);
        AssertNoErrors();
    }

    [Fact]
    public void ReleasedKnobSpringsBackAndLockStopsIt()
    {
        LoadWithHand(Knob + "set Knob Rotatable.useSpring true\nset Knob Rotatable.springForce 1000\n");
        var knob = Find<Rotatable>("Knob");

        GrabAt("0.1,0,0");
        Run("move Origin/Hand 0.1,0.05,0\nframes 1\nrelease RightHand.triggerButton");
        Frames(20);
        // With the spring on, a knob released after a small turn goes back to 0 and reports its
        // lower limit.
        Assert.Equal(0f, knob.TotalTurnedAngle, 2);
        Assert.True(knob.IsLowerLimitReached);

        // Set to a limit while held: the spring of that release does not take it off again.
        GrabAt("0.1,0,0");
        Run("move Origin/Hand 0.1,0.02,0\nframes 1");
        // SetToLimit(true) while the knob is held moves it to 90, and the release that follows
        // does not spring it away.
        knob.SetToLimit(true);
        Frames(20);
        Assert.Equal(90f, knob.TotalTurnedAngle, 2);
        Run("release RightHand.triggerButton");
        Frames(1);
        knob.SetToLimit(false);

        // A locked knob ignores the hand: a quarter turn of the hand leaves it at 0.
        knob.Lock();
        GrabAt("0.1,0,0");
        Run("move Origin/Hand 0,0.1,0");
        Frames(2);
        Assert.Equal(0f, knob.TotalTurnedAngle, 2);
        Run("release RightHand.triggerButton");
        Frames(1);

        knob.Unlock(false);
        // After unlocking, blocking the upper area holds the hand's 90-degree turn to 45.
        knob.BlockUpperArea(true);
        GrabAt("0.1,0,0");
        Run("move Origin/Hand 0,0.1,0");
        Frames(2);
        Assert.Equal(45f, knob.TotalTurnedAngle, 2);
        Assert.Equal(45f, knob.transform.localEulerAngles.z, 1);
    }

    [Fact]
    public void KnobReachingItsUpperLimitLocksWhenSetTo()
    {
        LoadWithHand(Knob + "set Knob Rotatable.lockOnUpperLimit true\n");
        var knob = Find<Rotatable>("Knob");

        GrabAt("0.1,0,0");
        // The hand goes to about 174 degrees, which clamps to 90 and locks the knob; moving the
        // hand back to 0 degrees does not turn it.
        Run("move Origin/Hand -0.1,0.01,0\nframes 1\nmove Origin/Hand 0.1,0,0\nframes 1");

        Assert.Equal(90f, knob.TotalTurnedAngle, 2);
        knob.Unlock(true);
        // Unlock(true) returns the knob to 0 degrees at once.
        Assert.Equal(0f, knob.TotalTurnedAngle);

        // A knob tilted at start turns to its limit about its own axis.
        Run("object Tilted Rotatable\nset Tilted Transform.localRotation 90,0,0\nset Tilted Rotatable.useLimits true\nset Tilted Rotatable.upperLimit 90\nframes 1");
        var tilted = Find<Rotatable>("Tilted");
        tilted.SetToLimit(true);
        // The limit rotation is applied after the knob's starting tilt, about its own forward
        // axis.
        Assert.True(Quaternion.Angle(Quaternion.Euler(90, 0, 0) * Quaternion.AngleAxis(90, Vector3.forward), tilted.transform.localRotation) < 0.1f);
    }

    /// <summary>
    /// Three named steps at 0, 30 and 60 degrees, with a click sound for each step change.
    /// </summary>
    const string Switch = @"
object Switch RotarySwitch BoxCollider AudioSource
set Switch GameObject.layer 8
set Switch Rigidbody.isKinematic true
set Switch BoxCollider.size 0.1,0.1,0.1
set Switch RotarySwitch.stepSwitchSound @Click
set Switch RotarySwitch.steps [{name=""On"",angle=0},{name=""Off"",angle=30},{name=""Boost"",angle=60}]
";

    [Fact]
    public void RotarySwitchStepsAndSnapsToSteps()
    {
        LoadWithHand("asset Click AudioClip\n" + Switch + @"
object Down RotarySwitch BoxCollider
set Down GameObject.layer 8
set Down Rigidbody.isKinematic true
set Down BoxCollider.size 0.1,0.1,0.1
set Down Transform.localPosition 3,0,0
set Down Rotatable.localRotationAxis 0,-1,0
set Down RotarySwitch.steps [{name=""On"",angle=0},{name=""Off"",angle=30}]
");
        var rotary = Find<RotarySwitch>("Switch");
        string log = "";
        // Each listener captures its own copy of the index, so the log records which step was
        // flipped to.
        for (int i = 0; i < 3; i++)
        {
            int step = i;
            rotary.Steps[i].onFlip.AddListener(() => log += step + ",");
        }

        rotary.StepUp();
        rotary.StepUp();
        // The third StepUp is already at the last step and changes nothing: the log shows two
        // flips and then the SetToStep(0), and one sound is played per flip.
        rotary.StepUp();
        Assert.Equal(2, rotary.CurrentStepId);
        Assert.Equal(60f, rotary.transform.localEulerAngles.z, 1);
        rotary.SetToStep(0);
        Assert.Equal("1,2,0,", log);
        Assert.Equal(3, Find<AudioSource>("Switch").OneShots.Count);

        // Twisting the hand 27 degrees flips to the step at 30; turning back flips to 0.
        GrabAt("0.1,0,0");
        // A 27-degree twist is nearest the 30-degree step, so step 1 is chosen; 2 degrees is
        // nearest step 0.
        Run("set Origin/Hand Transform.rotation 0,0,27\nframes 1");
        Assert.Equal(1, rotary.CurrentStepId);
        Run("set Origin/Hand Transform.rotation 0,0,2\nframes 1");
        Assert.Equal(0, rotary.CurrentStepId);
        Run("set Origin/Hand Transform.rotation 0,0,35\nframes 1\nrelease RightHand.triggerButton");
        Frames(1);
        // Released at 35 degrees, the switch snaps to the 30-degree step, and the flips so far are
        // appended to the log.
        Assert.Equal(30f, rotary.TotalTurnedAngle, 2);
        Assert.Equal("1,2,0,1,0,1,", log);

        // Turned just below zero (350) it flips to the step at 0.
        GrabAt("0.1,0,0");
        // -5 degrees reads as 350, which is nearest the 0-degree step by wrapping around.
        Run("set Origin/Hand Transform.rotation 0,0,-5\nframes 1");
        Assert.Equal(0, rotary.CurrentStepId);

        // A switch whose axis points straight down turns with the hand too.
        Run("release RightHand.triggerButton\nset Origin/Hand Transform.rotation 0,0,0\nmove Origin/Hand 3.08,0,0\nframes 10");
        GrabAt("3.08,0,0");
        // With the axis along -y, a -27-degree yaw of the hand turns the Down switch to its
        // 30-degree step.
        Run("set Origin/Hand Transform.rotation 0,-27,0\nframes 1");
        Assert.Equal(1, Find<RotarySwitch>("Down").CurrentStepId);
    }

    /// <summary>
    /// A drawer that can move 0.5 along its pull direction, and a second one turned 90 degrees
    /// about y at x 2.
    /// </summary>
    const string Drawer = @"
object Cabinet
object Cabinet/Drawer KinematicPullable BoxCollider
set Cabinet/Drawer GameObject.layer 8
set Cabinet/Drawer Rigidbody.isKinematic true
set Cabinet/Drawer BoxCollider.size 0.1,0.1,0.1
set Cabinet/Drawer KinematicPullable.maxDistance 0.5
set Cabinet/Drawer KinematicPullable.springForce 5
object Cabinet/Side KinematicPullable BoxCollider
set Cabinet/Side GameObject.layer 8
set Cabinet/Side Rigidbody.isKinematic true
set Cabinet/Side BoxCollider.size 0.1,0.1,0.1
set Cabinet/Side Transform.localPosition 2,0,0
set Cabinet/Side Transform.localRotation 0,90,0
";

    [Fact]
    public void DrawerFollowsTheHandAndSpringsOpenOrShut()
    {
        LoadWithHand(Drawer);
        var drawer = Find<KinematicPullable>("Cabinet/Drawer");
        string log = "";
        drawer.OnMaxDistanceReached.AddListener(() => log += "max,");
        drawer.OnMinDistanceReached.AddListener(() => log += "min,");

        GrabAt("0,0,-0.1");
        Run("move Origin/Hand 0,0,-0.4");
        Frames(2);
        // Grabbed at -0.1 and pulled to -0.4, the drawer follows the hand by 0.3.
        Assert.Equal(0.3f, drawer.distance, 3);
        Run("move Origin/Hand 0,0,-2");
        Frames(2);
        // A pull to -2 clamps the drawer at its maximum distance of 0.5 and raises max.
        Assert.Equal(0.5f, drawer.distance);
        Run("move Origin/Hand 0,0,-0.4\nframes 2\nrelease RightHand.triggerButton");
        Frames(60);
        // Released at 0.3, the drawer stays there.
        Assert.Equal(0.3f, drawer.distance, 3);

        GrabAt("0,0,-0.4");
        Run("move Origin/Hand 0,0,-0.55\nframes 2\nrelease RightHand.triggerButton");
        Frames(60);
        // Released at 0.45, the drawer springs out to 0.5 and raises max again.
        Assert.Equal(0.5f, drawer.distance);

        // Grabbing again stops the spring: the drawer stays where the hand holds it.
        GrabAt("0,0,-0.55");
        Run("move Origin/Hand 0,0,-0.15\nframes 2\nrelease RightHand.triggerButton\nframes 3");
        // Three frames after a release near the closed end, the drawer is already springing shut
        // but has not yet arrived.
        Assert.True(drawer.distance > 0f && drawer.distance < 0.1f);
        GrabAt("0,0,-0.15");
        float held = drawer.distance;
        Frames(30);
        Assert.Equal(held, drawer.distance, 3);
        Run("release RightHand.triggerButton");
        Frames(60);
        Assert.Equal(0f, drawer.distance);
        // The spring shut ends at 0 and raises min, which completes the expected log.
        Assert.Equal("max,max,min,", log);

        // A drawer turned in its cabinet slides along its own pull direction (here world -x).
        GrabAt("1.92,0,0");
        Run("move Origin/Hand 1.6,0,0");
        Frames(2);
        // The turned drawer follows the hand's 0.32 move along world -x, so it ends at 2 - 0.32 =
        // 1.68.
        Assert.True(Vector3.Distance(new Vector3(1.68f, 0, 0), Values.FindByPath("Cabinet/Side").transform.position) < 0.001f);
    }

    [Fact]
    public void PulledBodyIsDrawnToTheHandWithHaptics()
    {
        LoadWithHand(@"
asset Inside AudioClip
asset Outside AudioClip
object Rail
object Rail/Slider PullableRail Rigidbody ConfigurableJoint BoxCollider AudioSource
set Rail/Slider GameObject.layer 8
set Rail/Slider Rigidbody.useGravity false
set Rail/Slider BoxCollider.size 0.1,0.1,0.1
set Rail/Slider ConfigurableJoint.linearLimit {limit=0.5}
set Rail/Slider PullableRail.configurableJoint @Rail/Slider
set Rail/Slider PullableRail.InsideHitAudioClip @Inside
set Rail/Slider PullableRail.OutsideHitAudioClip @Outside
object Lever
object Lever/Handle HingeJoint
");
        var rail = Find<PullableRail>("Rail/Slider");

        GrabAt("0,0,-0.1");
        // Grabbing the slider starts the pull, and its audio source is given the inside hit clip.
        Assert.True(rail.getsPulled);
        Assert.Same(rail.audioSource.clip, Asset<AudioClip>("Inside"));
        // Held resting at the end, the hit clip (1 s) plays once.
        Frames(75);
        // After 75 frames at rest at the end, the one-second hit clip has finished.
        Assert.False(rail.audioSource.isPlaying);
        Run("move Origin/Hand 0.5,0,-0.1");
        Frames(30);
        // Moving the hand 0.5 along x draws the slider close to it and sends a pulse while it
        // moves.
        Assert.True(rail.transform.position.x > 0.45f);
        Assert.Equal(500 / 3999f, LastHaptic(), 3);
        Run("release RightHand.triggerButton");
        Frames(1);
        Assert.False(rail.getsPulled);

        // A hinge reaching an end gives the strong pulse once; moving on gives the step pulse.
        var hinge = Find<HingeJoint>("Lever/Handle");
        hinge.angle = 45f;
        rail.HapticOnMove(hinge, Controller, 45f, -45f, 5f);
        // A hinge at its 45-degree end gives the strong pulse.
        Assert.Equal(2500 / 3999f, LastHaptic(), 3);
        hinge.angle = 44f;
        rail.HapticOnMove(hinge, Controller, 45f, -45f, 5f);
        // At 44 degrees the last amplitude is unchanged, so no pulse of another strength was sent.
        Assert.Equal(2500 / 3999f, LastHaptic(), 3);
        hinge.angle = 30f;
        rail.HapticOnMove(hinge, Controller, 45f, -45f, 5f);
        // A move from 44 to 30 degrees, more than the 5-degree step, gives the weak step pulse.
        Assert.Equal(100 / 3999f, LastHaptic(), 3);
    }

    [Fact]
    public void DroppedObjectReturnsTwoSecondsAfterLandingUnlessGrabbed()
    {
        // The floor is tagged Reset; the cube is held kinematic until the test releases it, and
        // the crate falls from the moment the scene loads.
        LoadWithHand(@"
object Floor BoxCollider
set Floor GameObject.tag ""Reset""
set Floor BoxCollider.size 10,1,10
set Floor Transform.localPosition 0,-0.5,0
object Cube Grabbable BoxCollider ReturnToStartPosition
set Cube GameObject.layer 8
set Cube BoxCollider.size 0.1,0.1,0.1
set Cube Rigidbody.isKinematic true
set Cube Transform.localPosition 0,0.5,0
set Cube ReturnToStartPosition.customPosition null
object Crate Rigidbody BoxCollider ReturnToStartPosition
set Crate BoxCollider.size 0.1,0.1,0.1
set Crate Transform.localPosition 2,0.5,0
set Crate ReturnToStartPosition.customPosition null
");
        var cube = Find<Grabbable>("Cube");
        var body = Find<Rigidbody>("Cube");

        // Falls through the reset floor (no solver here), lands at about 0.35 s, returns 2 s later.
        body.isKinematic = false;
        Runtime.Wait(2.25f);
        Assert.True(cube.transform.position.y < -1f);
        // Once it is below the floor, the cube must be back near its start within another 0.3 s,
        // and its velocity has been cleared.
        Assert.True(ReturnsWithin(0.3f, cube));
        Assert.True(body.velocity.magnitude < 0.2f);
        // One without a grabbable, falling from the load on, has returned as well.
        Assert.True(Values.FindByPath("Crate").transform.position.y > 0f);

        // Caught while a return is pending: it stays in the hand.
        Runtime.Wait(0.45f);
        float y = cube.transform.position.y;
        // The hand is placed 0.06 below the falling cube's current height and 0.09 in front of it,
        // so that holding the trigger grabs it.
        Run("move Origin/Hand 0," + (y - 0.06f).ToString(System.Globalization.CultureInfo.InvariantCulture) + ",-0.09\nhold RightHand.triggerButton");
        Frames(2);
        Assert.True(cube.IsGrabbed);
        Runtime.Wait(2.5f);
        // Held for 2.5 s, the cube is still below 0, so its pending return did not move it out of
        // the hand.
        Assert.True(cube.transform.position.y < 0f);
    }

    /// <summary>
    /// Steps single frames until the given time has passed and returns true as soon as the cube is
    /// above 0.45, near its 0.5 start height.
    /// </summary>
    static bool ReturnsWithin(float seconds, Grabbable cube)
    {
        for (float t = 0f; t < seconds; t += Runtime.FrameStep)
        {
            Runtime.Frame();
            if (cube.transform.position.y > 0.45f) return true;
        }
        return false;
    }

    [Fact]
    public void HeadInsideGeometryFadesToBlackByDepth()
    {
        // The head is a 0.2 radius trigger sphere; the wall is a box centred at z 0.5, so its near
        // face is at z 0.
        Load("Kit", @"
object Head SphereCollider Rigidbody BlackoutTrigger
set Head SphereCollider.isTrigger true
set Head SphereCollider.radius 0.2
set Head Rigidbody.isKinematic true
set Head BlackoutTrigger.layerMask -1
set Head Transform.localPosition 0,0,-1
object Wall BoxCollider
set Wall Transform.localPosition 0,0,0.5
");
        Runtime.Frame();
        var fade = Find<BlackoutTrigger>("Head").fadeMaterial;
        Assert.Equal(0f, fade.color.a);

        Run("move Head 0,0,-0.1");
        Frames(2);
        // At z -0.1 the head sphere reaches 0.1 into the wall, and the fade alpha is 0.5.
        Assert.Equal(0.5f, fade.color.a, 3);
        Run("move Head 0,0,0.3");
        Frames(2);
        // At z 0.3 the head is wholly inside the wall and the fade is fully black.
        Assert.Equal(1f, fade.color.a, 3);
        Run("move Head 0,0,-1");
        Frames(2);
        Assert.Equal(0f, fade.color.a);
    }
}
