/*
 * Tests the avatar features of the app by driving a scripted engine and then checking the objects,
 * networked properties and log it leaves behind. Each test gets a fresh instance, so the
 * constructor resets app statics and re-registers five avatars before every test. Most tests begin
 * with Enter, which puts the local guest in the room, or with OpenProfile or LoadParts, and only
 * then send commands through Run. Remote players are driven with "remote set" and "remote rpc"
 * commands on their object paths. Helpers read non-public networked properties and event fields by
 * reflection, so they depend on those member names staying as they are.
 */
using System;
using System.Linq;
using System.Reflection;
using Melritec.Spaces.Platform;
using ReadyPlayerMe.Core;
using ReadyPlayerMe.StandIn;
using RootMotion.FinalIK;
using Spaces;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Avatars (area 9) from the host's side: a guest "Alice" with a built-in avatar enters the app's
/// built-in room in a session; her player object loads its avatar from the avatar service stand-in,
/// a remote player "Bob" joins and writes his networked avatar state, and the profile window picks
/// built-in and custom avatars.
/// </summary>
public class AvatarTests : EngineTest
{
    const string Builtin1 = "avatarbuiltin00000000001";
    const string Builtin2 = "avatarbuiltin00000000002";
    const string Builtin3 = "avatarbuiltin00000000003";
    /// <summary>
    /// Twenty-four hex characters, which the theory below expects to match the long code pattern,
    /// both bare and inside a model link.
    /// </summary>
    const string Custom = "64abcdef0123456789abcdef";
    /// <summary>
    /// Six upper-case letters and digits, the shape the theory accepts as a short code; it is
    /// registered as a half body, so the profile must refuse it.
    /// </summary>
    const string HalfBody = "HALF01";
    /// <summary>
    /// Object paths of the local player and of the remote player that "remote join Bob" creates;
    /// both are used as prefixes for child lookups.
    /// </summary>
    const string Me = "Player(Clone)";
    const string Bob = "Player(Bob)";
    /// <summary>
    /// Path of the avatar page in the desktop main menu, the prefix for every profile lookup below.
    /// </summary>
    const string Profile = "Rigs/Desktop/StartMenu/MainMenu/content_Avatar";

    /// <summary>
    /// xUnit builds a new instance for each test, so this constructor gives every test the same
    /// clean registry and statics.
    /// </summary>
    public AvatarTests()
    {
        FreshAppStatics();
        // Clearing first keeps registrations from an earlier test from leaking into this one.
        AvatarService.Clear();
        AvatarService.Register(Builtin1, BodyType.FullBody, OutfitGender.Masculine);
        // Builtin2 and Custom are registered as feminine and the others as masculine; the
        // Avatar_F/Avatar_M and Preview_F/Preview_M assertions depend on this split.
        AvatarService.Register(Builtin2, BodyType.FullBody, OutfitGender.Feminine);
        AvatarService.Register(Builtin3, BodyType.FullBody, OutfitGender.Masculine);
        AvatarService.Register(Custom, BodyType.FullBody, OutfitGender.Feminine);
        AvatarService.Register(HalfBody, BodyType.HalfBody, OutfitGender.Masculine);
    }

    /// <summary>
    /// A guest in the room, first in its session, who then names herself Alice and takes the avatar
    /// Builtin2 (so her player object publishes both); Bob joins when asked.
    /// </summary>
    static void Enter(bool withBob = false)
    {
        // The local player must exist before its app user can be set on the next line.
        EnterRoom(Floor);
        // Alice's rpm_avatar_id of Builtin2 is the avatar that every later test expects to see
        // loaded on her player.
        LocalPlayer.Instance.SetLocalAppUser(new SpacesPlatformClient.AppUser { username = "Alice", unique_username = "alice", rpm_avatar_id = Builtin2 });
        // Three frames let the player publish its name and id and let the avatar finish loading.
        Run("frames 3");
        // Bob's object exists after two frames, but he has no avatar until a test sets his
        // AvatarIdentifierSync.
        if (withBob) Run("remote join Bob\nframes 2");
    }

    /// <summary>No exception since the log line <paramref name="from"/> (the room here has no platform, so errors are expected).</summary>
    static void AssertNoExceptionsSince(int from) => Assert.DoesNotContain(Runtime.Log.Skip(from), l => l.StartsWith("[Exception]"));

    /// <summary>
    /// Returns the sync component on the object at the given player path.
    /// </summary>
    static SpacesAvatarSyncFusion Sync(string player) => Find<SpacesAvatarSyncFusion>(player);

    /// <summary>
    /// An avatar is recognised by its RPM_AvatarRigReferences component. SingleOrDefault returns
    /// null while none has loaded and throws if two are present, so the swap tests also prove that
    /// the old avatar went away.
    /// </summary>
    static GameObject AvatarOf(string player) =>
        Values.FindByPath(player).GetComponentsInChildren<RPM_AvatarRigReferences>().Select(r => r.gameObject).SingleOrDefault();

    /// <summary>A part of the player's object wherever the avatar put it.</summary>
    static GameObject Part(string player, string name) =>
        Values.FindByPath(player).GetComponentsInChildren<Transform>(true).Single(t => t.name == name).gameObject;

    /// <summary>
    /// The animation controller sits on the player's "Avatar" child, not on the loaded avatar
    /// itself.
    /// </summary>
    static RPM_Avatar2DAnimationController Animation(string player) => Find<RPM_Avatar2DAnimationController>(player + "/Avatar");

    /// <summary>
    /// Reads an instance property of any visibility by name; a wrong name makes GetProperty return
    /// null and the call throw, and a wrong T makes the cast throw.
    /// </summary>
    static T Networked<T>(object behaviour, string property) =>
        (T)behaviour.GetType().GetProperty(property, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(behaviour);

    /// <summary>
    /// Searches the whole runtime log for a substring, not just the lines since some mark.
    /// </summary>
    static bool Logged(string text) => Runtime.Log.Any(l => l.Contains(text));

    // 9.1
    [Fact]
    public void The_local_player_publishes_name_guest_VR_hands_and_mute()
    {
        Enter();
        SpacesAvatarSyncFusion me = Sync(Me);
        // Because IsGuest is true, the guest tag is appended to the published name, while the
        // unique username stays bare.
        Assert.Equal("Alice (Gast)", me.GetPlayerName());
        Assert.Equal("alice", me.GetUniqueUsername());
        Assert.True(me.PlayerInfoRef.IsGuest);
        Assert.False(me.PlayerInfoRef.UsesVR);
        Assert.False(me.GetPlayerIsMuted());
        // Mute travels through the shared MuteBool asset; two frames give the player time to copy
        // it into its networked state.
        Asset<Spaces.SyncVars.BoolVar>("MuteBool").ChangeValue(true);
        Run("frames 2");
        Assert.True(me.GetPlayerIsMuted());
        // The networked id is compared through ToString, since its property type is not read here
        // as a plain string.
        Assert.Equal(Builtin2, Networked<object>(me, "AvatarIdentifierSync").ToString());
    }

    // 9.2, 9.19, 9.20: the avatar that the player publishes, and a new one replacing it
    [Fact]
    public void The_local_avatar_loads_and_is_replaced_when_the_id_changes()
    {
        Enter();
        // The log length is noted here so that only exceptions raised by the swap below are
        // counted.
        int from = Runtime.Log.Count;
        GameObject avatar = AvatarOf(Me);
        Assert.Equal("RPM Custom Avatar: " + Builtin2, avatar.name);
        // The avatar is parented directly under the player object, not deeper in its hierarchy.
        Assert.Equal(Values.FindByPath(Me).transform, avatar.transform.parent);
        // The info label is hidden once an avatar has loaded.
        Assert.False(Values.FindByPath(Me + "/AvatarInfoLabel").activeSelf);
        Run("call " + Me + " SpacesAvatarSyncFusion.SetAvatarIdentifier \"" + Builtin1 + "\"\nframes 3");
        Assert.Equal("RPM Custom Avatar: " + Builtin1, AvatarOf(Me).name);
        // Unity's overloaded == reports true for a destroyed object, so this confirms that the
        // first avatar was destroyed and not merely detached.
        Assert.True(avatar == null);
        AssertNoExceptionsSince(from);
    }

    // 9.2, 9.3, 9.4: a remote player's avatar and name tag follow what he publishes
    [Fact]
    public void A_remote_players_avatar_and_name_tag_follow_his_networked_state()
    {
        Enter();
        Spaces.Common.SpacesPlayer joined = null;
        // The handler is subscribed before the join so that the join event is captured.
        Spaces.Common.GlobalEvents.OnPlayerJoined += p => joined = p;
        Run("remote join Bob\nframes 2");
        Assert.Equal(Bob, joined.name);
        // Joining alone gives Bob no avatar; one only appears once he publishes an id.
        Assert.Null(AvatarOf(Bob));
        // Both values are written in one script, followed by three frames for Bob's avatar to load
        // and his tag to update.
        Run("remote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.AvatarIdentifierSync \"" + Builtin3 + "\"\n"
            + "remote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.PlayerInfoRef.PlayerName \"Bob\"\nframes 3");
        GameObject avatar = AvatarOf(Bob);
        Assert.Equal("RPM Custom Avatar: " + Builtin3, avatar.name);
        TMP_Text nameTag = Part(Bob, "PlayerName").GetComponent<TMP_Text>();
        Assert.Equal("Bob", nameTag.text);
        Assert.True(nameTag.gameObject.activeInHierarchy);
        // The tag's grandparent is the HeadTop_End bone, so the tag moves with the avatar's head.
        Assert.Equal("HeadTop_End", nameTag.transform.parent.parent.name);
        // Loading Bob's avatar leaves Alice's untouched.
        Assert.Equal("RPM Custom Avatar: " + Builtin2, AvatarOf(Me).name);
        string left = null;
        Spaces.Common.GlobalEvents.OnPlayerLeft += p => left = p.name;
        Run("remote leave Bob\nframes 2");
        Assert.Equal(Bob, left);
    }

    // 9.5
    [Fact]
    public void The_getters_answer_for_a_remote_guest_moderator()
    {
        Enter(withBob: true);
        // Bob is made a muted guest with the "moderator" event role, all in a single script.
        Run("remote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.PlayerInfoRef.PlayerName \"Bob\"\n"
            + "remote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.PlayerInfoRef.IsGuest true\n"
            + "remote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.PlayerInfoRef.IsMuted true\n"
            + "remote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.PlayerInfoRef.EventRole \"moderator\"\nframes 2");
        SpacesAvatarSyncFusion bob = Sync(Bob);
        Assert.Equal("Bob (Gast)", bob.GetPlayerName());
        Assert.True(bob.GetPlayerIsMuted());
        Assert.Equal("moderator", bob.GetEventRole());
        // The moderator role counts as event host, while the local player, who has no role set,
        // does not.
        Assert.True(bob.IsEventHost());
        Assert.False(Sync(Me).IsEventHost());
    }

    // 9.6: the local walk and jump reach the networked state and the animator; a remote one arrives at his avatar
    [Fact]
    public void Walking_is_animated_here_and_for_a_remote_player()
    {
        Enter(withBob: true);
        // Holding W for five frames sets IsWalking and clears IsIdle on her animator; releasing it
        // for three frames brings IsIdle back.
        Run("hold W\nframes 5");
        Animator mine = AvatarOf(Me).GetComponent<Animator>();
        Assert.True(mine.GetBool("IsWalking"));
        Assert.False(mine.GetBool("IsIdle"));
        Run("release W\nframes 3");
        Assert.True(mine.GetBool("IsIdle"));
        Run("key Space\nframes 2");
        Assert.True(mine.GetBool("IsJumping"));
        // A jump reaches the networked animation struct as well as the local animator.
        Assert.True(Networked<RPM_Avatar2DAnimationController.PlayerAnimationNetworkStruct>(Animation(Me), "PlayerAnimationRef").IsJumping);

        // Bob first needs an avatar; his animation struct is then written on his Avatar child, and
        // the flag arrives on his avatar's animator.
        Run("remote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.AvatarIdentifierSync \"" + Builtin1 + "\"\nframes 3\n"
            + "remote set Bob \"" + Bob + "/Avatar\" Spaces.RPM_Avatar2DAnimationController.PlayerAnimationRef.IsRunning true\nframes 2");
        Assert.True(AvatarOf(Bob).GetComponent<Animator>().GetBool("IsRunning"));
    }

    // 9.7, 9.8: controllers by gender, first person here and third person for a remote player
    [Fact]
    public void The_animator_controller_follows_gender_and_view()
    {
        Enter(withBob: true);
        // Alice's Builtin2 is feminine, so her controller is Avatar_F, and her local avatar gets
        // ArmIK.
        Assert.Equal("Avatar_F", AvatarOf(Me).GetComponent<Animator>().runtimeAnimatorController.name);
        Assert.NotNull(AvatarOf(Me).GetComponent<ArmIK>());
        // Builtin1 is masculine: with isFirstPerson true Bob gets Avatar_M, and when it is
        // switched to false he gets the third-person Avatar_M_3P.
        Run("remote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.AvatarIdentifierSync \"" + Builtin1 + "\"\nframes 3\n"
            + "remote set Bob \"" + Bob + "/Avatar\" Spaces.RPM_Avatar2DAnimationController.isFirstPerson true\nframes 2");
        Assert.Equal("Avatar_M", AvatarOf(Bob).GetComponent<Animator>().runtimeAnimatorController.name);
        Run("remote set Bob \"" + Bob + "/Avatar\" Spaces.RPM_Avatar2DAnimationController.isFirstPerson false\nframes 2");
        Assert.Equal("Avatar_M_3P", AvatarOf(Bob).GetComponent<Animator>().runtimeAnimatorController.name);
    }

    // 9.9
    [Fact]
    public void Pointing_and_grabbing_blend_the_arm_and_reach_other_players()
    {
        Enter(withBob: true);
        DesktopAvatarIKTarget target = Find<DesktopAvatarIKTarget>(Me + "/IK Target");
        // Simulates the target tracker finding a target; one second lets the arm blend up to a
        // weight of 0.9.
        Raise(target, "targetAcquired");
        Run("wait 1");
        ArmIK arm = AvatarOf(Me).GetComponent<ArmIK>();
        Assert.Equal(0.9f, arm.solver.IKPositionWeight, 3);
        Assert.True(Networked<RPM_Avatar2DAnimationController.PlayerIkNetworkStruct>(Animation(Me), "PlayerIkRef").IsPointing);
        // Losing the target blends the weight back to 0 over the next second.
        Raise(target, "targetLost");
        Run("wait 1");
        Assert.Equal(0f, arm.solver.IKPositionWeight, 3);

        // A remote grab set on Bob's Avatar child drives his arm to the full weight of 1, higher
        // than the 0.9 used for pointing.
        Run("remote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.AvatarIdentifierSync \"" + Builtin1 + "\"\nframes 3\n"
            + "remote set Bob \"" + Bob + "/Avatar\" Spaces.RPM_Avatar2DAnimationController.PlayerIkRef.IsGrabbing true\nwait 1");
        Assert.Equal(1f, AvatarOf(Bob).GetComponent<ArmIK>().solver.IKPositionWeight, 3);
    }

    /// <summary>
    /// Invokes a private field of type Action directly. A null field (no subscribers) does nothing
    /// because of ?., a missing field throws on GetValue, and a field of another delegate type
    /// fails the cast.
    /// </summary>
    static void Raise(object source, string eventName) =>
        ((Action)source.GetType().GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(source))?.Invoke();

    // 9.11 and the rule that a remote avatar does not hide the local third-person one
    [Fact]
    public void Flight_shows_a_floating_head_and_a_remote_landing_keeps_my_avatar_shown()
    {
        Enter(withBob: true);
        Material headMaterial = Part(Me, "Wolf3D_Head").GetComponent<SkinnedMeshRenderer>().material;
        // The first toggle turns flight on and the second turns it off again.
        Run("call Rigs/Desktop DesktopMovementModeController.ToggleMovementMode\nframes 2");
        Transform armature = AvatarOf(Me).transform.Find("Armature");
        // In flight the armature is scaled to zero and the Head is moved up to the avatar root,
        // leaving a floating head.
        Assert.Equal(Vector3.zero, armature.localScale);
        Assert.Equal(AvatarOf(Me).transform, AvatarOf(Me).GetComponentsInChildren<Transform>(true).Single(t => t.name == "Head").parent);
        Run("call Rigs/Desktop DesktopMovementModeController.ToggleMovementMode\nframes 2");
        Assert.Equal(Vector3.one, armature.localScale);
        Assert.Same(headMaterial, Part(Me, "Wolf3D_Head").GetComponent<SkinnedMeshRenderer>().sharedMaterial);

        // Toggling zoom switches to third person; two seconds let the camera transition finish.
        Run("call Rigs/Desktop/Camera PlayerViewChanger.ToggleCameraZoom\nwait 2");
        Assert.False(Find<PlayerViewChanger>("Rigs/Desktop/Camera").IsFirstPersonView);
        // A new avatar, with flight off, keeps the third-person view.
        Run("call " + Me + " SpacesAvatarSyncFusion.SetAvatarIdentifier \"" + Builtin1 + "\"\nwait 2");
        Assert.False(Find<PlayerViewChanger>("Rigs/Desktop/Camera").IsFirstPersonView);
        // In third person every mesh of the local avatar stays rendered.
        Assert.True(AvatarOf(Me).GetComponentsInChildren<SkinnedMeshRenderer>().All(r => r.enabled));
        // Bob's flight shows his Trail; when his flight ends, Alice's third-person avatar must
        // still be fully rendered.
        Run("remote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.AvatarIdentifierSync \"" + Builtin1 + "\"\nframes 3\n"
            + "remote set Bob \"" + Bob + "/Avatar\" Spaces.RPM_Avatar2DAnimationController.isFlightMode true\nframes 2");
        Assert.True(Part(Bob, "Trail").activeSelf);
        Run("remote set Bob \"" + Bob + "/Avatar\" Spaces.RPM_Avatar2DAnimationController.isFlightMode false\nframes 2");
        Assert.True(AvatarOf(Me).GetComponentsInChildren<SkinnedMeshRenderer>().All(r => r.enabled));
    }

    // Emotes: one over a remote player's head, and one in front of my own first-person camera
    [Fact]
    public void An_emote_shows_over_a_remote_player_and_before_my_camera()
    {
        Enter(withBob: true);
        // Bob needs an avatar before the emote RPC on his Avatar child can place an emote over his
        // head.
        Run("remote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.AvatarIdentifierSync \"" + Builtin1 + "\"\nframes 3\n"
            + "remote rpc Bob \"" + Bob + "/Avatar\" Spaces.Emote.EmoteSpawner.RpcSpawnEmote \"wave\"\nframes 1");
        // Single also asserts that exactly one emote exists.
        Spaces.Emote.EmoteBehaviour emote = UnityEngine.Object.FindObjectsOfType<Spaces.Emote.EmoteBehaviour>().Single();
        Assert.Equal("EmoteWave", emote.GetComponentInChildren<UnityEngine.UI.Image>().sprite.name);
        // The expected spot is 0.3 m above Bob's HeadTop_End bone, checked to within 1 mm.
        Vector3 headTop = Part(Bob, "HeadTop_End").transform.position + new Vector3(0, 0.3f, 0);
        Assert.True(Vector3.Distance(headTop, emote.transform.position) < 0.001f);
        // After 3.5 s the emote has removed itself.
        Run("wait 3.5");
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<Spaces.Emote.EmoteBehaviour>());

        // A local emote is placed 0.2 m in front of the main camera rather than over a head.
        Run("call \"" + Me + "/Avatar\" Spaces.Emote.EmoteSpawner.RpcSpawnEmote \"wave\"\nframes 1");
        emote = UnityEngine.Object.FindObjectsOfType<Spaces.Emote.EmoteBehaviour>().Single();
        Transform camera = Camera.main.transform;
        Assert.True(Vector3.Distance(camera.position + camera.forward * 0.2f, emote.transform.position) < 0.001f);
    }

    // 9.13
    [Fact]
    public void The_built_in_catalogue_comes_from_the_resources()
    {
        Enter();
        // The catalogue holds four entries, one more than the built-in ids registered with the
        // service, because it is read from resources.
        Assert.Equal(4, AvatarController.BuiltInAvatars.Count);
        Assert.True(AvatarController.IsBuiltInAvatar(Builtin3));
        Assert.False(AvatarController.IsBuiltInAvatar(Custom));
        // Each entry's thumbnail sprite is named after its avatar id.
        Assert.Equal(Builtin1, AvatarController.BuiltInAvatarById(Builtin1).thumbnail.name);
        Assert.StartsWith("avatarbuiltin", AvatarController.RandomBuiltinAvatarID());
    }

    /// <summary>Alice opens the avatar page of the main menu.</summary>
    static void OpenProfile()
    {
        Enter();
        // She is marked as logged in before the menu is opened.
        LocalPlayer.HasLoggedIn = true;
        // Switches to the main menu, clicks the Avatar button and waits two seconds so the preview
        // can load.
        Run("call Rigs/Desktop/StartMenu StartMenuUI.SwitchToMainMenu\nframes 1\nclick Rigs/Desktop/StartMenu/MainMenu/button_Avatar\nwait 2");
    }

    /// <summary>
    /// The preview is the single child of previewAvatarHolder; it is null while the holder is empty
    /// and throws if there are two.
    /// </summary>
    static GameObject Preview => Values.FindByPath(Profile + "/previewAvatarHolder").transform.Cast<Transform>().Select(t => t.gameObject).SingleOrDefault();

    // 9.14, 9.15, 9.17
    [Fact]
    public void Picking_a_built_in_tile_saves_it_previews_it_and_changes_the_avatar()
    {
        OpenProfile();
        Assert.True(Values.FindByPath(Profile + "/builtInAvatarWindow").activeSelf);
        Assert.Equal("RPM Custom Avatar: " + Builtin2, Preview.name);
        // The preview sits 0.32 m above its holder and uses the preview controllers
        // (Preview_F/Preview_M), not the in-world ones.
        Assert.Equal(new Vector3(0, 0.32f, 0), Preview.transform.localPosition);
        Assert.Equal("Preview_F", Preview.GetComponent<Animator>().runtimeAnimatorController.name);
        string changed = null;
        // The handler is subscribed before the click so that the new id is captured.
        LocalPlayer.OnLocalAvatarIDChanged += id => changed = id;
        // Tiles in thumbnailContainer are named after their avatar ids, so the click selects
        // Builtin3 by name.
        Run("click " + Profile + "/builtInAvatarWindow/thumbnailContainer/" + Builtin3 + "\nwait 2");
        Assert.Equal(Builtin3, changed);
        Assert.Equal(Builtin3, LocalPlayer.Instance.LocalAvatarIdentifier);
        Assert.Equal("RPM Custom Avatar: " + Builtin3, Preview.name);
        Assert.Equal("Preview_M", Preview.GetComponent<Animator>().runtimeAnimatorController.name);
        Assert.Equal("RPM Custom Avatar: " + Builtin3, AvatarOf(Me).name);
    }

    /// <summary>Alice enters a code in the dialog and loads it.</summary>
    static void EnterCode(string code)
    {
        // Opens the input dialog, types the code and confirms it. This only validates the code;
        // loading needs a separate LoadCustomAvatar call.
        Run("call " + Profile + " ProfileWindowController.StartInputCustomAvatarID\n"
            + "type Canvas/ModalInputDialog/desktopDialog/inputField \"" + code + "\"\ncall Canvas/ModalInputDialog ModalInputDialog.OnOK\nframes 2");
    }

    // 9.16, 9.18
    [Fact]
    public void A_custom_code_from_a_link_is_validated_downloaded_and_worn()
    {
        OpenProfile();
        // The full model link is accepted just like a bare long code, matching the theory cases
        // below.
        EnterCode("https://models.readyplayer.me/" + Custom + ".glb");
        Assert.Equal("Eingegebener Code entspricht bekanntem Ready Player Me Format.", Find<TMP_Text>(Profile + "/codeFeedback").text);
        // A code that validates enables the load button.
        Assert.True(Find<UnityEngine.UI.Button>(Profile + "/loadCustomAvatarButton").interactable);
        // Loading updates the feedback text, the saved id, the preview and the worn avatar.
        Run("call " + Profile + " ProfileWindowController.LoadCustomAvatar\nwait 2");
        Assert.Equal("Avatar erfolgreich geladen.", Find<TMP_Text>(Profile + "/codeFeedback").text);
        Assert.Equal(Custom, LocalPlayer.Instance.LocalAvatarIdentifier);
        Assert.Equal("RPM Custom Avatar: " + Custom, Preview.name);
        Assert.Equal("RPM Custom Avatar: " + Custom, AvatarOf(Me).name);
    }

    // Rules of 9.16: a code of no known pattern, a half body and an unknown avatar leave the avatar as it was
    [Fact]
    public void Wrong_codes_half_bodies_and_unknown_avatars_are_refused()
    {
        OpenProfile();
        // A code that matches neither pattern sets the refusal text and disables the load button.
        EnterCode("not-a-code");
        Assert.Equal("Eingegebener Code entspricht keinem bekannten Ready Player Me Format.", Find<TMP_Text>(Profile + "/codeFeedback").text);
        Assert.False(Find<UnityEngine.UI.Button>(Profile + "/loadCustomAvatarButton").interactable);

        // HalfBody passes the pattern check, but loading it is refused with the half-body message
        // and the saved id stays Builtin2.
        EnterCode(HalfBody);
        Run("call " + Profile + " ProfileWindowController.LoadCustomAvatar\nwait 2");
        Assert.StartsWith("Halfbody Avatar erkannt.", Find<TMP_Text>(Profile + "/codeFeedback").text);
        Assert.Equal(Builtin2, LocalPlayer.Instance.LocalAvatarIdentifier);

        // A code that has no entry in the service also leaves both the saved id and the worn
        // avatar unchanged.
        EnterCode("ABCDEF");
        Run("call " + Profile + " ProfileWindowController.LoadCustomAvatar\nwait 2");
        Assert.Equal(Builtin2, LocalPlayer.Instance.LocalAvatarIdentifier);
        Assert.Equal("RPM Custom Avatar: " + Builtin2, AvatarOf(Me).name);
    }

    // Rules of 9.18: the id patterns
    [Theory]
    [InlineData(Custom, RPM_AvatarLoader.CODEMATCH.LONGCODE)]
    [InlineData("https://models.readyplayer.me/" + Custom + ".glb", RPM_AvatarLoader.CODEMATCH.LONGCODE)]
    [InlineData("ABC123", RPM_AvatarLoader.CODEMATCH.SHORTCODE)]
    [InlineData("abc123", RPM_AvatarLoader.CODEMATCH.NO_MATCH)]
    [InlineData("ABC1234", RPM_AvatarLoader.CODEMATCH.NO_MATCH)]
    [InlineData("avatar-builtin-1", RPM_AvatarLoader.CODEMATCH.NO_MATCH)]
    public void Avatar_ids_match_the_long_or_short_code(string id, RPM_AvatarLoader.CODEMATCH match)
    {
        // Long codes, bare or in a link, and short codes of upper-case letters and digits match;
        // lower case, a seventh character or a dashed name give NO_MATCH.
        Assert.Equal(match, RPM_AvatarLoader.DoesIDMatchRPMPattern(id));
    }

    // Rule of 9.19: a failed download keeps the current avatar
    [Fact]
    public void An_avatar_the_service_does_not_know_keeps_the_current_one()
    {
        Enter();
        // A 24-character id with no registry entry: the load fails and is logged, and the Builtin2
        // avatar stays in place.
        Run("call " + Me + " SpacesAvatarSyncFusion.SetAvatarIdentifier \"zzzzzzzzzzzzzzzzzzzzzzzz\"\nframes 3");
        Assert.Equal("RPM Custom Avatar: " + Builtin2, AvatarOf(Me).name);
        Assert.True(Logged("Failed to load Avatar: zzzzzzzzzzzzzzzzzzzzzzzz"));
    }

    /// <summary>
    /// The avatar parts that work on plain objects: a URL loader below a controller, a VR IK loader
    /// with head and hand anchors, a hand joint copy, a VR hand fading near an avatar hand, a
    /// rotation copy and an interaction beam towards a target.
    /// </summary>
    const string Parts = @"
asset Settings Spaces.CustomizationSetting
set Settings ServerBaseURL ""http://avatars.example/api/""
object CustomizationLoader CustomizationLoader
set CustomizationLoader CustomizationLoader.customizationSetting @Settings
object Controller
set Controller Transform.position 2,1.7,3
object UrlLoader LoadRPMAvatar
set UrlLoader LoadRPMAvatar.avatarUrl ""https://models.readyplayer.me/" + Custom + @".glb""
set UrlLoader LoadRPMAvatar.characterController @Controller
object Rig/Head
object Rig/Left
object Rig/Right
object IKLoader LoadRPMAvatarIK
set IKLoader LoadRPMAvatarIK.avatarUrl """ + Builtin1 + @"""
set IKLoader LoadRPMAvatarIK.avatarName ""IKAvatar""
set IKLoader LoadRPMAvatarIK.characterController null
set IKLoader LoadRPMAvatarIK.centerEyeAnchor @Rig/Head
set IKLoader LoadRPMAvatarIK.leftHandAnchor @Rig/Left
set IKLoader LoadRPMAvatarIK.rightHandAnchor @Rig/Right
set IKLoader LoadRPMAvatarIK.headAnchorPositionOffset 0,-0.1,-0.1
asset Offsets JointOffsets
object Src/SrcHand/SrcThumb
object Dst/Arm/DstHand
object Transfer TransferJointRotation
set Transfer TransferJointRotation.jointOffsets @Offsets
set Transfer TransferJointRotation.source @Src
set Transfer TransferJointRotation.target @Dst
set Transfer GameObject.active false
object VRHand/Mesh SkinnedMeshRenderer
object AvatarHand
object Fade ChangeVisibilityOnDistance
set Fade ChangeVisibilityOnDistance.vrHand @VRHand
set Fade ChangeVisibilityOnDistance.avatarHand @AvatarHand
object CopySrc
object CopyDst
set CopyDst Transform.rotation 0,45,0
object Copy RotationCopyTest
set Copy RotationCopyTest.source @CopySrc
set Copy RotationCopyTest.target @CopyDst
set Copy RotationCopyTest.avatar null
object Beam InteractionBeam LineRenderer
object Beam/Particles ParticleSystem
object BeamTarget
set BeamTarget Transform.position 0,0,2
set Beam InteractionBeam.handParticles @Beam/Particles
set Beam InteractionBeam.target @BeamTarget
set Beam InteractionBeam.grabColor 1,0,0,1
set Beam InteractionBeam.hoverColor 0,0,1,1
";

    /// <summary>
    /// Builds the Parts scene and waits three frames so its components can start and their loads
    /// can finish.
    /// </summary>
    static void LoadParts()
    {
        Load("Parts", Parts);
        Run("frames 3");
    }

    /// <summary>
    /// Compares two vectors with a 1 mm tolerance, naming both values in the failure message.
    /// </summary>
    static void AssertNear(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.001f, expected + " != " + actual);

    // 9.22
    [Fact]
    public void A_loader_downloads_the_avatar_of_its_URL_and_places_it_below_its_controller()
    {
        LoadParts();
        // The logged URL is made from the Settings base URL, "avatars/", the id taken from
        // avatarUrl, and ".glb".
        Assert.True(Logged("LoadAvatar_RPMCore: http://avatars.example/api/avatars/" + Custom + ".glb"));
        // MyAvatar is placed at the controller's position of (2, 1.7, 3) lowered by 1 in y, which
        // gives (2, 0.7, 3).
        AssertNear(new Vector3(2, 0.7f, 3), Values.FindByPath("MyAvatar").transform.position);
    }

    // 9.21: the VR IK loader rigs its avatar to the anchors; a head jump over 1 m resets the solver
    [Fact]
    public void VRIK_is_set_up_on_the_anchors_and_reset_after_a_head_jump()
    {
        LoadParts();
        // The loaded avatar takes the avatarName given in Parts.
        VRIK ik = Find<VRIK>("IKAvatar");
        Assert.False(ik.GetComponent<Animator>().enabled);
        Assert.Null(ik.references.neck);
        Assert.False(ik.solver.plantFeet);
        Assert.Equal(-Vector3.right, ik.solver.rightArm.palmToThumbAxis);
        // The head target hangs under the head anchor at the configured offset of (0, -0.1, -0.1);
        // the right-hand target hangs under the right anchor.
        Assert.Equal(Values.FindByPath("Rig/Head").transform, ik.solver.spine.headTarget.parent);
        AssertNear(new Vector3(0, -0.1f, -0.1f), ik.solver.spine.headTarget.localPosition);
        Assert.Equal(Values.FindByPath("Rig/Right").transform, ik.solver.rightArm.target.parent);
        // The left hand bone is shrunk to 0.9, and two twist solvers are added to the avatar.
        Assert.Equal(Vector3.one * 0.9f, ik.references.leftHand.localScale);
        Assert.Equal(2, ik.GetComponent<TwistRelaxer>().twistSolvers.Length);
        Assert.True(ik.GetComponentsInChildren<SkinnedMeshRenderer>().All(r => r.updateWhenOffscreen));
        // Counts only the reset messages, so each move below can be checked on its own.
        int resets() => Runtime.Log.Count(l => l.Contains("Teleport detected! Reset solver."));
        // A jump of 0.8 m stays under the 1 m threshold; a jump of 2 m goes over it and causes
        // exactly one reset.
        Run("move Rig/Head 0,0.8,0\nframes 1");
        Assert.Equal(0, resets());
        Run("move Rig/Head 0,2,0\nframes 1");
        Assert.Equal(1, resets());
    }

    // 9.23: each named pair copies the source bone's rotation times its offset; a missing bone is skipped
    [Fact]
    public void The_hand_joints_follow_their_source_bones_with_the_offset()
    {
        LoadParts();
        // Adds two pairs: SrcHand to DstHand with a 90° y offset, and SrcThumb to "Missing", which
        // has no bone under Dst. Transfer starts inactive in Parts and is only activated after the
        // offsets have been added.
        Run("call Offsets Add \"SrcHand\" \"DstHand\" 0,90,0\ncall Offsets Add \"SrcThumb\" \"Missing\" 0,0,0\n"
            + "set Transfer GameObject.active true\nset Src/SrcHand Transform.rotation 30,0,0\nframes 2");
        // Worked example: the source rotation (30° about x) is multiplied on the right by the
        // offset (90° about y), in that order.
        Quaternion expected = Quaternion.Euler(30, 0, 0) * Quaternion.Euler(0, 90, 0);
        Assert.True(Quaternion.Angle(expected, Values.FindByPath("Dst/Arm/DstHand").transform.rotation) < 0.01f);
        // Starts from 0, so the skipped pair must not have raised an exception at any point in
        // this test.
        AssertNoExceptionsSince(0);
    }

    // 9.24: the VR hand is hidden within 0.15 m of the avatar hand, half faded at 0.325 m, shown beyond 0.5 m
    [Fact]
    public void The_VR_hand_fades_near_the_avatar_hand()
    {
        LoadParts();
        Renderer hand = Find<SkinnedMeshRenderer>("VRHand/Mesh");
        // Fade goes from 0.15 m to 0.5 m: at 0.1 alpha is 0; at 0.325 it is (0.325 − 0.15) / 0.35
        // = 0.5; at 0.9 it is 1.
        foreach ((float distance, float alpha) in new[] { (0.1f, 0f), (0.325f, 0.5f), (0.9f, 1f) })
        {
            // Invariant culture keeps the decimal point as "." in the script, whatever the
            // machine's locale.
            Run("move AvatarHand 0,0," + distance.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\nframes 1");
            Assert.Equal(alpha, hand.sharedMaterial.color.a, 3);
        }
    }

    // 9.27 (dev helper): the target keeps its start offset to the source
    [Fact]
    public void The_rotation_copy_keeps_the_start_offset()
    {
        LoadParts();
        // CopyDst starts 45° ahead of CopySrc in y; once the source is turned to 30°, the kept
        // offset gives 30 + 45 = 75°.
        Run("set CopySrc Transform.rotation 0,30,0\nframes 1");
        Assert.Equal(75f, Values.FindByPath("CopyDst").transform.eulerAngles.y, 2);
    }

    // 9.10: a curve of 20 points from the hand to the target; SetColor fades the emission in 0.5 s (not while hidden)
    [Fact]
    public void The_beam_curves_to_its_target_and_fades_its_colour()
    {
        LoadParts();
        LineRenderer line = Find<LineRenderer>("Beam");
        // The point array is read by reflection from the renderer's non-public positions field.
        Vector3[] points = (Vector3[])typeof(LineRenderer).GetField("positions", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(line);
        Assert.Equal(20, points.Length);
        // The curve runs from the beam's origin at zero to BeamTarget at (0, 0, 2).
        AssertNear(Vector3.zero, points[0]);
        AssertNear(new Vector3(0, 0, 2), points[19]);
        // SetColor(true) fades towards grabColor (red) over 0.5 s, so after 0.2 s red is strictly
        // between 0 and 1, and after 0.7 s in total it is fully red.
        Run("call Beam InteractionBeam.SetColor true\nwait 0.2");
        Color midway = line.material.GetColor("_EmissionColor");
        Assert.True(midway.r > 0 && midway.r < 1);
        Run("wait 0.5");
        Assert.Equal(new Color(1, 0, 0, 1), line.material.GetColor("_EmissionColor"));
        // While the beam is inactive, SetColor(false) does not start a fade to hoverColor, so the
        // colour stays red.
        Run("set Beam GameObject.active false\ncall Beam InteractionBeam.SetColor false\nwait 1");
        Assert.Equal(new Color(1, 0, 0, 1), line.material.GetColor("_EmissionColor"));
    }

    // 9.20 (VR branch, for a remote VR player), 9.21 through the rig: VRIK on his network head and
    // hands, his hand joints copied from his network hands, his controller meshes hidden, his scale followed
    [Fact]
    public void A_remote_VR_players_avatar_follows_his_network_head_and_hands()
    {
        Enter(withBob: true);
        // UsesVR is set together with the id so that the VR branch is taken when the avatar loads.
        Run("remote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.PlayerInfoRef.UsesVR true\n"
            + "remote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.AvatarIdentifierSync \"" + Builtin1 + "\"\nframes 3");
        VRIK ik = AvatarOf(Bob).GetComponent<VRIK>();
        // VRIK targets hang under Bob's network Head and LeftHand objects, and the left-hand joint
        // transfer reads from that network hand.
        Assert.Equal(Values.FindByPath(Bob + "/Head").transform, ik.solver.spine.headTarget.parent);
        Assert.Equal(Values.FindByPath(Bob + "/LeftHand").transform, ik.solver.leftArm.target.parent);
        Assert.Equal(Values.FindByPath(Bob + "/LeftHand").transform, Find<TransferJointRotation>(Bob + "/Avatar/Left Hand Joint Transfer").source);
        // The controller mesh under his network hand is hidden.
        Assert.False(Values.FindByPath(Bob + "/LeftHand").GetComponentInChildren<SkinnedMeshRenderer>().enabled);
        // The avatar's scale follows the networked AvatarScale.
        Run("remote set Bob \"" + Bob + "/Avatar\" RPM_AvatarToPlayerRig.AvatarScale 1.1,1.1,1.1\nframes 2");
        Assert.Equal(Vector3.one * 1.1f, AvatarOf(Bob).transform.localScale);
        // The local desktop avatar is not rigged with VRIK.
        Assert.Null(AvatarOf(Me).GetComponent<VRIK>());
    }

    // 9.25: my placeholder hands go once an avatar has loaded
    [Fact]
    public void My_placeholder_hands_hide_once_my_avatar_loads()
    {
        Enter();
        // After Enter the avatar has loaded, so both placeholder hand models are inactive.
        Assert.False(Values.FindByPath("LocalPlayer/localPlayerHandModelLeft").activeSelf);
        Assert.False(Values.FindByPath("LocalPlayer/localPlayerHandModelRight").activeSelf);
    }

    // 9.12: the legacy desktop controller (no caller in the app; set up here on a Legacy child of the
    // player) rigs the avatar's right arm, animates walking from the keys and points
    [Fact]
    public void The_legacy_desktop_controller_rigs_the_arm_walks_and_points()
    {
        // Shared prefix for the Legacy controller's fields in the scene script below.
        string legacy = "Prefabs/Player/Legacy Spaces.RPM_AvatarDesktopAnimationController.";
        // The scene's source file is extended with a Legacy child on the player prefab and its
        // references, so every player spawned by Enter carries the controller.
        Runtime.SceneSources["Main_XR_Fusion"] = System.IO.File.ReadAllText(System.IO.Path.Combine(Root, "host", "Scenes", "Main_XR_Fusion.scene"))
            + "\nobject Prefabs/Player/Legacy Spaces.RPM_AvatarDesktopAnimationController\nset " + legacy + "spacesAvatarSyncFusion @Prefabs/Player\n"
            + "set " + legacy + "animController_F @Avatar_F\nset " + legacy + "animController_M @Avatar_M\nset " + legacy + "trail @Prefabs/Player/Trail\n"
            + "set " + legacy + "rightShoulder @Prefabs/ArmLimits/Shoulder\nset " + legacy + "ikProjectionSphere @Prefabs/IKProjectionSphere\n"
            + "set " + legacy + "interactionVisuals @Prefabs/InteractionVisuals\n";
        Enter();
        int from = Runtime.Log.Count;
        // The avatar is renamed to LegacyAvatar, and the setup call receives it by that path with
        // feminine metadata; walking is then held for five frames.
        Run("set \"" + Me + "/RPM Custom Avatar: " + Builtin2 + "\" GameObject.name \"LegacyAvatar\"\n"
            + "call " + Me + "/Legacy Spaces.RPM_AvatarDesktopAnimationController.SetupDesktopAnimationControl {Avatar=@" + Me + "/LegacyAvatar,Metadata={OutfitGender=Feminine}}\n"
            + "frames 2\nhold W\nframes 5");
        RPM_AvatarDesktopAnimationController controller = Find<RPM_AvatarDesktopAnimationController>(Me + "/Legacy");
        Assert.Equal("Avatar_F", AvatarOf(Me).GetComponent<Animator>().runtimeAnimatorController.name);
        // Setup adds two IKLimitEnforcer components to the avatar's right hand.
        Assert.Equal(2, AvatarOf(Me).GetComponent<RPM_AvatarRigReferences>().GetRightHand.GetComponents<IKLimitEnforcer>().Length);
        Assert.True(Networked<RPM_AvatarDesktopAnimationController.PlayerAnimationNetworkStruct>(controller, "PlayerAnimationRef").IsWalking);
        // The same private targetAcquired event as in the pointing test sets IsPointing on the
        // legacy controller's networked IK struct.
        Raise(Find<DesktopAvatarIKTarget>(Me + "/IK Target"), "targetAcquired");
        Run("wait 1");
        Assert.True(Networked<RPM_AvatarDesktopAnimationController.PlayerIkNetworkStruct>(controller, "PlayerIkRef").IsPointing);
        AssertNoExceptionsSince(from);
    }
}
