/*
 * Enters the app's main scene through EnterRoom and checks voice and settings behaviour end to
 * end. This covers push-to-talk and the mute flag, networked mute-all between local and remote
 * players, the speaking sprite, settings tabs, microphone choice, mixer volumes, render scale, the
 * debug log, language, voice zones and the player list. A few standalone helpers are loaded
 * separately with Load. Remote players are simulated with remote join, spawn, set and rpc
 * commands, and results are read back from components, PlayerPrefs, static flags and log lines.
 * Voice classes keep static sets and flags that outlive their objects, so the constructor resets
 * them before every test.
 */
using System.Linq;
using Photon.Voice.Unity;
using Spaces;
using Spaces.SyncVars;
using Spaces.Voice;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Voice and settings (area 10) from the host's side: the app's main scene enters a built-in room
/// with two voice zones and two sound sources; push-to-talk, the host's mute-all, the speaking
/// indicator, the settings panel, the language dropdown, the session player list and the small
/// helpers.
/// </summary>
public class VoiceTests : EngineTest
{
    /// <summary>
    /// Two voice zones, one with radius 4 at (5,0,5) and one left at the origin with default
    /// settings, plus a radio that plays on the Music channel.
    /// </summary>
    const string Room = Floor + @"
object Zone1 Melritec.Spaces.AudioZone
set Zone1 Melritec.Spaces.AudioZone.radius 4
set Zone1 Transform.localPosition 5,0,5
object Zone2 Melritec.Spaces.AudioZone
object Radio AudioSource Melritec.Spaces.SpacesAudioSource
set Radio Melritec.Spaces.SpacesAudioSource.audioChannel Music
";
    /// <summary>
    /// The local player's object keeps Unity's default name for an instantiated prefab; a remote
    /// player's object carries that player's name in brackets.
    /// </summary>
    const string Me = "Player(Clone)";
    const string Bob = "Player(Bob)";

    /// <summary>
    /// A fresh process: also none of the voice statics (their listeners, players and flags) of the
    /// earlier tests' objects, which were never destroyed.
    /// </summary>
    public VoiceTests()
    {
        // Resets the app-wide statics first, then the voice classes' own statics.
        FreshAppStatics();
        // Goes through every static field declared on each of the three classes, public or not. A
        // HashSet of voice syncs is emptied in place, and constants are skipped because they
        // cannot be written. Every other field goes back to its type's default: zero or false for
        // value types, null for references. A field-like static event such as muteAllChanged
        // stores its delegate in such a field, so listeners added by earlier tests are dropped.
        foreach (System.Type type in new[] { typeof(PushToTalkController), typeof(SettingsManager), typeof(SpacesVoiceSyncFusion) })
            foreach (var f in type.GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                if (f.GetValue(null) is System.Collections.Generic.HashSet<SpacesVoiceSyncFusion> set) set.Clear();
                else if (!f.IsLiteral) f.SetValue(null, f.FieldType.IsValueType ? System.Activator.CreateInstance(f.FieldType) : null);
    }

    /// <summary>
    /// Shortcuts for state the tests check repeatedly: the settings component, the mute flag held
    /// in the MuteBool asset, and whether any log line contains a given text.
    /// </summary>
    static SettingsManager Settings => Find<SettingsManager>("SettingsManager");
    static bool Muted => Asset<BoolVar>("MuteBool").Value;
    static bool Logged(string text) => Runtime.Log.Any(l => l.Contains(text));

    /// <summary>
    /// Reads an exposed mixer parameter in decibels and fails the test if the mixer has no
    /// parameter of that name.
    /// </summary>
    static float Db(UnityEngine.Audio.AudioMixerGroup group, string parameter)
    {
        Assert.True(group.audioMixer.GetFloat(parameter, out float db));
        return db;
    }

    // 10.1, 10.6
    [Fact]
    public void Push_to_talk_is_a_saved_setting_and_unmutes_only_while_the_key_is_held()
    {
        // Push-to-talk starts off; the settings toggle turns it on, saves 1 under UsePushToTalk
        // and mutes at once.
        EnterRoom(Room);
        Assert.False(PushToTalkController.PushToTalkEnabled);
        Run("toggle SettingsManager/pushToTalkToggle on\nframes 1");
        Assert.True(PushToTalkController.PushToTalkEnabled);
        Assert.Equal(1, PlayerPrefs.GetInt("UsePushToTalk"));
        Assert.True(Muted);
        // Holding M for half a second opens the microphone; releasing the key closes it again
        // within two frames.
        Run("hold M\nwait 0.5");
        Assert.False(Muted);
        Run("release M\nframes 2");
        Assert.True(Muted);
        // Turning push-to-talk off unmutes the microphone.
        Run("toggle SettingsManager/pushToTalkToggle off\nframes 1");
        Assert.False(Muted);
        // Without push-to-talk the key toggles the microphone.
        Run("key M\nframes 1");
        Assert.True(Muted);
    }

    // 10.2: a host's flag mutes everyone; a participant's flag is ignored
    [Fact]
    public void A_hosts_mute_all_is_networked_and_a_participants_is_ignored()
    {
        EnterRoom(Room);
        // Carol, a host, joins with mute-all on: it holds here at once.
        Run("remote join Carol\nremote spawn Carol Prefabs/Player SpacesAvatarSyncFusion.PlayerInfoRef={EventRole=\"host\"} Spaces.Voice.SpacesVoiceSyncFusion.muteOthers=true\nframes 2");
        // The muteOthers value spawned with the remote host sets the flag within two frames.
        Assert.True(SpacesVoiceSyncFusion.MuteAllActive);
        // When that host leaves, its request goes with it and the flag clears.
        Run("remote leave Carol\nframes 2");
        Assert.False(SpacesVoiceSyncFusion.MuteAllActive);
        Run("remote join Bob\nframes 3");
        int changes = 0;
        // Subscribed only now, so the remote host's joining and leaving above are not counted.
        SpacesVoiceSyncFusion.muteAllChanged += () => changes++;
        // The local player is not a host yet, so the request is ignored.
        Run("call \"" + Me + "\" Spaces.Voice.SpacesVoiceSyncFusion.ForceMuteOthers true\nframes 2");
        Assert.False(SpacesVoiceSyncFusion.MuteAllActive);
        // After SetEventRole makes the local player a host, the same call takes effect.
        Run("call \"" + Me + "\" Spaces.Voice.SpacesVoiceSyncFusion.ForceMuteOthers false\nframes 2\ncall \"" + Me + "\" SpacesAvatarSyncFusion.SetEventRole \"host\"\n"
            + "call \"" + Me + "\" Spaces.Voice.SpacesVoiceSyncFusion.ForceMuteOthers true\nframes 2");
        Assert.True(SpacesVoiceSyncFusion.MuteAllActive);
        Run("call \"" + Me + "\" Spaces.Voice.SpacesVoiceSyncFusion.ForceMuteOthers false\nframes 2");
        Assert.False(SpacesVoiceSyncFusion.MuteAllActive);
        // Lifting mute-all sends the deactivation RPC to the proxies, here the one remote player.
        Assert.Contains(Runtime.Log, l => l.Contains("RPC_DeactivateMuteAll() sent to Proxies (Bob)"));
        // Bob, a host, mutes everyone from his side.
        Run("remote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.PlayerInfoRef.EventRole \"host\"\nremote set Bob \"" + Bob + "\" Spaces.Voice.SpacesVoiceSyncFusion.muteOthers true\nframes 2");
        Assert.True(SpacesVoiceSyncFusion.MuteAllActive);
        // Trace since subscribing: ignored, ignored, on, off, then the remote host's on, which
        // makes three changes.
        Assert.Equal(3, changes);
        // Bob, a participant again, cannot lift my mute-all.
        Run("remote set Bob \"" + Bob + "\" Spaces.Voice.SpacesVoiceSyncFusion.muteOthers false\nremote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.PlayerInfoRef.EventRole \"\"\n"
            + "call \"" + Me + "\" Spaces.Voice.SpacesVoiceSyncFusion.ForceMuteOthers true\nframes 2\nremote rpc Bob \"" + Bob + "\" Spaces.Voice.SpacesVoiceSyncFusion.RPC_DeactivateMuteAll\nframes 2");
        // The remote player no longer holds the host role, so its RPC is ignored and the local
        // host's mute-all stays active.
        Assert.True(SpacesVoiceSyncFusion.MuteAllActive);
    }

    // 10.3
    [Fact]
    public void A_speaking_player_shows_the_speaking_sprite()
    {
        EnterRoom(Room);
        // The voice command reports the remote player as speaking, and the indicator under its
        // avatar switches sprite within a frame.
        Run("remote join Bob\nframes 3\nvoice Bob on\nframes 1");
        SpriteRenderer indicator = Find<SpriteRenderer>(Bob + "/VoiceVisualizer");
        Assert.Equal("VoiceSpeaking", indicator.sprite.name);
        Run("voice Bob off\nframes 1");
        Assert.Equal("VoiceSilent", indicator.sprite.name);
    }

    // 10.4, 10.5: the help tab first, one tab at a time; a microphone row per device, the choice saved
    [Fact]
    public void The_tabs_show_one_at_a_time_and_the_chosen_microphone_is_recorded_and_saved()
    {
        // A second microphone device named Headset is registered before entering, so the settings
        // list gets two rows.
        Photon.StandIn.Services.Microphones.Add("Headset");
        EnterRoom(Room);
        // Settings open on the desktop help tab, with the first tab button disabled.
        Assert.True(Values.FindByPath("SettingsManager/HelpDesktop").activeSelf);
        Assert.False(Find<Button>("Canvas/Settings/FirstTab").interactable);
        Run("call SettingsManager SettingsManager.AudioSettingsTabButton");
        string[] tabs = { "GeneralSettingsTabObj", "AudioSettingsTabObj", "VideoSettingsTabObj", "DebugTabObj", "HelpDesktop", "HelpVR", "HelpMobile" };
        // Of the seven tab objects, only the audio tab is active after its button is pressed.
        Assert.Equal(new[] { "AudioSettingsTabObj" }, tabs.Where(t => Values.FindByPath("SettingsManager/" + t).activeSelf));

        Toggle[] rows = Values.FindByPath("SettingsManager/MicToggleParentObj").GetComponentsInChildren<Toggle>();
        // The rows follow the device list with the default microphone first, each labelled by its
        // text child.
        Assert.Equal(new[] { "Microphone", "Headset" }, rows.Select(r => r.GetComponentInChildren<TMP_Text>().text));
        // Switching on a row hands that device to the voice Recorder and saves its name under
        // MicrophoneName.
        rows[1].isOn = true;
        Recorder recorder = Find<Recorder>("VoiceConnection");
        Assert.Equal("Headset", recorder.MicrophoneDevice.Name);
        Assert.Equal("Headset", PlayerPrefs.GetString("MicrophoneName"));
        // Opened again: the rows are rebuilt, not added, and the saved one is on.
        Run("call SettingsManager SettingsManager.AudioSettingsTabButton\nframes 1");
        rows = Values.FindByPath("SettingsManager/MicToggleParentObj").GetComponentsInChildren<Toggle>();
        // There are still two rows, so the old rows were replaced rather than added to, and only
        // the saved device's row is on.
        Assert.Equal(new[] { false, true }, rows.Select(r => r.isOn));
    }

    // 10.7: the sliders are linear, the mixer and the saved values in decibels
    [Fact]
    public void Volumes_reach_the_mixer_in_decibels_from_the_first_run_on()
    {
        EnterRoom(Room);
        // First run: the linear defaults (ambient 0.5) as decibels.
        Assert.Equal(0.5f, Find<Slider>("SettingsManager/ambientVolumeSlider").value, 3);
        // Decibels are 20·log10 of the linear value: 0.5 gives about -6.02 dB, and master at 1
        // gives 0 dB.
        Assert.Equal(-6.02f, Db(Settings.ambientMixer, "AmbientVolume"), 2);
        Assert.Equal(0f, Db(Settings.masterMixer, "MasterVolume"), 3);

        // 0.1 becomes 20·log10(0.1) = -20 dB, both in the mixer and in the saved pref.
        Run("set SettingsManager/musicVolumeSlider Slider.value 0.1");
        Assert.Equal(-20f, Db(Settings.musicMixer, "MusicVolume"), 3);
        Assert.Equal(-20f, PlayerPrefs.GetFloat("MusicVolume"), 3);
        // The default button restores the linear 0.5 and with it -6.02 dB.
        Run("click SettingsManager/defaultVolumeButton");
        Assert.Equal(-6.02f, Db(Settings.musicMixer, "MusicVolume"), 2);
        Assert.Equal(0.5f, Find<Slider>("SettingsManager/musicVolumeSlider").value, 3);
    }

    // 10.8 and the debug tab
    [Fact]
    public void The_render_scale_steps_within_half_and_double_is_saved_and_reset_on_quit_and_the_log_shows()
    {
        EnterRoom(Room);
        var urp = (UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset)QualitySettings.renderPipeline;
        // Two clicks reach a scale of 1.1, shown as 110% and saved under RenderDistance as the
        // whole-number percentage.
        Run("click SettingsManager/renderButtonHigher\nclick SettingsManager/renderButtonHigher");
        Assert.Equal(1.1f, urp.renderScale, 3);
        Assert.Equal("110%", Find<TMP_Text>("SettingsManager/renderScalingText").text);
        Assert.Equal(110, PlayerPrefs.GetInt("RenderDistance"));
        // Large steps either way are clamped, so the scale stops at 2 and at 0.5.
        Run("call SettingsManager SettingsManager.OnRenderScaleButton 5");
        Assert.Equal(2f, urp.renderScale);
        Run("call SettingsManager SettingsManager.OnRenderScaleButton -5");
        Assert.Equal(0.5f, urp.renderScale);
        // Quitting restores a scale of 1 on the shared pipeline asset.
        Run("call SettingsManager SettingsManager.OnApplicationQuit");
        Assert.Equal(1f, urp.renderScale);

        // The debug text picks up log messages as they arrive, colouring warnings yellow and
        // errors red, each ending with a newline.
        Debug.LogWarning("low battery");
        Debug.LogError("no network");
        string log = Find<TMP_Text>("SettingsManager/DebugText").text;
        Assert.Contains("<color=yellow>low battery</color>\n", log);
        Assert.Contains("<color=red>no network</color>\n", log);
    }

    // 10.9: Deutsch from the dropdown turns the app's texts German; a locale the dropdown does not offer falls back to English
    [Fact]
    public void The_language_dropdown_sets_the_locale_and_falls_back_to_english()
    {
        EnterRoom(Room);
        // Opening the general tab shows the language dropdown, which lists English and then
        // Deutsch.
        Run("call SettingsManager SettingsManager.GeneralSettingsButton\nframes 1");
        const string dropdown = "SettingsManager/GeneralSettingsTabObj/Language/dropdown";
        Assert.Equal(new[] { "English", "Deutsch" }, Find<TMP_Dropdown>(dropdown).options.Select(o => o.text));
        // Choosing index 1 selects the de locale, and the invite-code dialog opened next shows its
        // placeholder in German.
        Run("select " + dropdown + " 1\ncall Rigs/Desktop/StartMenu/MainMenu MainMenuUI.EnterCode");
        Assert.Equal("de", LocalizationSettings.SelectedLocale.Identifier.Code);
        Assert.Equal("Einladungscode eingeben", Find<TMP_Text>("Canvas/ModalInputDialog/desktopDialog/inputField/Placeholder").text);
        // A locale the dropdown does not offer: English instead.
        LocalizationSettings.SelectedLocale = Locale.CreateLocale("fr");
        // The dropdown falls back to its first entry, and the selected locale is changed back to
        // en.
        Assert.Equal(0, Find<TMP_Dropdown>(dropdown).value);
        Assert.Equal("en", LocalizationSettings.SelectedLocale.Identifier.Code);
    }

    // 10.17, 10.18 (and the room entered again adds no second set of zones)
    [Fact]
    public void Room_sounds_use_their_channel_and_each_voice_zone_gets_its_own_group()
    {
        EnterRoom(Room);
        // The radio's source is routed to the mixer group named after its channel.
        Assert.Equal("Music", Find<AudioSource>("Radio").outputAudioMixerGroup.name);
        Fusion.XR.Zone.Zone[] zones = Object.FindObjectsOfType<Fusion.XR.Zone.Zone>();
        // Each zone gets its own voice interest group, here 3 and 4, and a zone's size takes the
        // radius set on it.
        Assert.Equal(new byte[] { 3, 4 }, zones.Select(z => z.PhotonVoiceInterestGroup).OrderBy(g => g));
        Assert.Equal(4f, zones.Single(z => z.transform.position == new Vector3(5, 0, 5)).size);
        // Entering another built-in room and waiting 8 s still leaves two zones, so no duplicate
        // set is created.
        Run("call RoomController RoomController.EnterRoom \"lab\" \"Lab\" BuiltIn true null null\nwait 8");
        Assert.Equal(2, Object.FindObjectsOfType<Fusion.XR.Zone.Zone>().Length);
    }

    // 10.25-10.27: a row per player; mic toggle only on my row (and not with push-to-talk)
    [Fact]
    public void The_player_list_has_a_row_per_player_with_the_mic_rules_and_global_voice()
    {
        EnterRoom(Room);
        // Naming the remote player lets the test tell the two list rows apart by their name text.
        Run("remote join Bob\nframes 3\nremote set Bob \"" + Bob + "\" SpacesAvatarSyncFusion.PlayerInfoRef.PlayerName \"Bob\"\nwait 0.2");
        PlayerInfo[] rows = Object.FindObjectsOfType<PlayerInfo>();
        Assert.Equal(2, rows.Length);
        PlayerInfo bobs = rows.Single(r => r.transform.Find("nameObject").GetComponent<TMP_Text>().text == "Bob");
        PlayerInfo mine = rows.Single(r => r != bobs);
        // On the remote player's row the mic toggle is disabled and a private chat button is
        // shown.
        Assert.False(bobs.transform.Find("localMicInfo").GetComponent<Toggle>().interactable);
        Assert.True(bobs.transform.Find("openPrivateTextChatButton").gameObject.activeSelf);
        Toggle myMic = mine.transform.Find("localMicInfo").GetComponent<Toggle>();
        Assert.True(myMic.interactable);
        // Turning push-to-talk on disables the local mic toggle as well.
        Run("toggle SettingsManager/pushToTalkToggle on\nframes 1");
        Assert.False(myMic.interactable);

        // Voice is fully spatial until the player joins global chat, which makes it flat
        // (spatialBlend 0) two frames later.
        Assert.Equal(1f, Find<AudioSource>(Me + "/Voice").spatialBlend);
        mine.SetPlayerIsInGlobalChat(true);
        Run("frames 2");
        Assert.Equal(0f, Find<AudioSource>(Me + "/Voice").spatialBlend);
        // The leaving player's row is removed, leaving a single row.
        Run("remote leave Bob\nframes 2");
        Assert.Single(Object.FindObjectsOfType<PlayerInfo>());
    }

    // 10.29
    [Fact]
    public void An_emote_button_plays_its_animation_when_clicked()
    {
        // Clicking the button starts its Animation.
        Load("Emotes", "object Button Button Animation EmoteButtonBehaviour");
        Run("click Button");
        Assert.True(Find<Animation>("Button").isPlaying);
    }

    // 10.38
    [Fact]
    public void Themed_buttons_take_the_customer_colours()
    {
        // The button takes the secondary colours; the panel asks for the main background colour,
        // which the asset leaves unset, and the panel's label takes the main foreground colour.
        Load("Theme", @"
asset Settings Spaces.CustomizationSetting
set Settings secondaryButtonColor 0,0,1
set Settings secondaryButtonTextColor 1,1,0
set Settings mainForegroundColor 0,1,1
object CustomizationLoader CustomizationLoader
set CustomizationLoader CustomizationLoader.customizationSetting @Settings
object Button Image CustomColor
object Button/Label TextMeshProUGUI
set Button CustomColor.colorSelection SecondaryButtonColor
object Panel Image CustomColor
object Panel/Label TextMeshProUGUI
set Panel CustomColor.colorSelection MainBackgroundColor");
        Run("frames 1");
        Assert.Equal(new Color(0, 0, 1), Find<Image>("Button").color);
        Assert.Equal(new Color(1, 1, 0), Find<TextMeshProUGUI>("Button/Label").color);
        // With no main background colour set on the asset, the panel shows the translucent grey
        // the assertion expects.
        Assert.Equal(new Color(0.15f, 0.15f, 0.15f, 0.8f), Find<Image>("Panel").color);
        Assert.Equal(new Color(0, 1, 1), Find<TextMeshProUGUI>("Panel/Label").color);
    }

    // 10.39, 10.43-10.45: the developer helpers log what they measure
    [Fact]
    public void The_developer_helpers_log_enum_json_the_regex_match_and_frame_rates()
    {
        // EnumTest logs its JSON on its own, while RegexTest and Benchmarker run once their flags
        // are set.
        Load("Dev", "object Enum EnumTest\nobject Regex RegexTest\nobject Bench Benchmarker");
        Run("set Regex RegexTest.matching true\nset Bench Benchmarker.runBenchmark true\nframes 1");
        // Enums serialise as their numbers, and numbers read back as enum values, both as a field
        // and as a nullable enum.
        Assert.True(Logged("{\"testEnum\":1,\"xEnum\":2}"));
        Assert.True(Logged("Is match a success: True"));
        Assert.Equal(EnumTest.MyTestEnum.three, Newtonsoft.Json.JsonConvert.DeserializeObject<EnumTest.TestClass>("{\"testEnum\":3}").testEnum);
        Assert.Equal(EnumTest.MyTestEnum.two, Newtonsoft.Json.JsonConvert.DeserializeObject<EnumTest.MyTestEnum?>("2"));
        // After 34 s of frames, the benchmarker has logged its minimum frame rate.
        Run("wait 34");
        Assert.True(Logged("Min FPS: 50"));
    }
}
