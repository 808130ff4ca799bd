using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Battlehub.RTCommon;
using Melritec.Spaces;
using Melritec.Spaces.Platform;
using Newtonsoft.Json.Linq;
using Platform.StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// Area 7 (workspaces and edit mode): alice, logged in from a stored login, enters her workspace
/// ws-team of the platform stand-in, whose snapshot holds a blue sticky note.
/// </summary>
public class WorkspaceTests : EngineTest, IDisposable
{
    const string Row = "EditModeController/contentParent/Note";
    readonly string data = Path.Combine(Path.GetTempPath(), "workspaces-" + Guid.NewGuid().ToString("N"));
    PlatformServer server;

    public void Dispose()
    {
        server?.Stop();
        Runtime.Reset();
        Directory.Delete(data, true);
    }

    /// <summary>The seed's workspace snapshot: one large blue note "Buy milk" with id 4242.</summary>
    static void NoteInSnapshot(JObject seed) =>
        seed["workspaces"][0]["snapshot"] = JObject.Parse(@"{""data"":[{""name"":""Note"",""id"":4242,""type"":4,
            ""position"":{""x"":1,""y"":1,""z"":0},""rotation"":{""x"":0,""y"":0,""z"":0,""w"":1},""scale"":{""x"":1,""y"":1,""z"":1},
            ""isInteractable"":true,""noteProperties"":{""isInitialized"":true,""text"":""Buy milk"",""color"":{""r"":0.4,""g"":0.7,""b"":1,""a"":1},""size"":2}}]}");

    void EnterWorkspace(Action<JObject> editSeed = null)
    {
        string scene = StartPlatform(data, seed => { NoteInSnapshot(seed); editSeed?.Invoke(seed); }, out server);
        PlayerPrefs.SetString(SpacesPlatformClient.PPREF_AUTH_TOKEN, "alice-token");
        PlayerPrefs.SetString(SpacesPlatformClient.PPREF_USER_EMAIL, "alice@example.com");
        Load("Main_XR_Fusion", scene);
        Run("wait 3\ncall RoomController RoomController.EnterWorkspace \"ws-team\" null true\nwait 8");
    }

    static GameObject Note => Values.FindByPath("Note");

    static StickyNote Sticky => Note.GetComponent<StickyNote>();

    static bool Logged(string text) => Runtime.Log.Any(l => l.Contains(text));

    /// <summary>Runs the throttled dirty check to its end and asks again, as leaving does.</summary>
    static bool Dirty()
    {
        WorkspaceController.Instance.WorkspaceIsDirty();
        Run("frames 5");
        return WorkspaceController.Instance.WorkspaceIsDirty();
    }

    // 7.2, 7.5, 7.27: the snapshot's note is spawned with its text, colour and size
    [Fact]
    public void Entering_a_workspace_restores_its_objects_from_the_snapshot()
    {
        EnterWorkspace();
        Assert.Equal("ws-team", WorkspaceController.Instance.workspaceIdentifier);
        Assert.Equal("Buy milk", Note.transform.Find("textObject").GetComponent<TMP_Text>().text);
        Assert.Equal(new Color(0.4f, 0.7f, 1, 1), Sticky.noteMesh.sharedMaterial.color);
        Assert.Equal(StickyNoteProperties.Size.large, Sticky.size);
        Assert.Equal(new Vector3(0.2f, 0.2f, 0.2f), Sticky.noteObjectParent.transform.localScale);
        Assert.Equal(WorkspaceObject.WorkspaceObjectType.StickyNote, Note.GetComponent<WorkspaceObject>().workspaceObjectType);
        Assert.False(Dirty());
    }

    // 7.4, 7.3: restored objects are registered by their id; one another player adds while a throttled dirty check runs
    // makes the workspace dirty; a despawned one leaves the list
    [Fact]
    public void Workspace_objects_are_tracked_by_id()
    {
        EnterWorkspace(BuiltInsInSnapshot);
        Assert.Same(Note.GetComponent<WorkspaceObject>(), WorkspaceController.workspaceObjectsById[4242]);
        Assert.NotEqual(4242u, WorkspaceController.Instance.GetNewUniqueId());
        Run("remote join Bob\nframes 1");
        WorkspaceController.Instance.WorkspaceIsDirty();
        Run("frames 2\nremote spawn Bob Cube WorkspaceObject.isPersisted=false WorkspaceObject.workspaceObjectId=77\nframes 5");
        Assert.True(WorkspaceController.workspaceObjectsById.ContainsKey(77));
        Assert.True(Dirty());
        UnityEngine.Object.FindObjectOfType<Fusion.NetworkRunner>().Despawn(Note.GetComponent<Fusion.NetworkObject>());
        Run("frames 2");
        Assert.False(WorkspaceController.workspaceObjectsById.ContainsKey(4242));
    }

    // 7.28, 7.3, 7.1: a recoloured note makes the workspace dirty, also after a save that failed; saving posts the
    // snapshot and cleans it
    [Fact]
    public void A_styled_note_makes_the_workspace_dirty_until_it_is_saved()
    {
        EnterWorkspace();
        Run("call Note StickyNote.OnSetColor 3\ncall Note StickyNote.OnSetSize 0\nframes 3");
        Assert.Equal(Values.FindByPath("Note/colorButtonParent/green").GetComponent<UnityEngine.UI.Image>().color, Sticky.noteMesh.sharedMaterial.color);
        Assert.Equal(new Vector3(0.1f, 0.1f, 0.1f), Sticky.noteObjectParent.transform.localScale);
        server.Stop();
        Run("call WorkspaceController WorkspaceController.Save");
        Assert.True(Until(() => !WorkspaceController.Instance.IsSaving));
        server.Start();
        Assert.True(Dirty());

        Run("call WorkspaceController WorkspaceController.Save\nwait 1");
        Assert.True(Logged("WWWCallback message: Snapshot saved"));
        Assert.False(Dirty());
        Assert.True(Note.GetComponent<WorkspaceObject>().isPersisted);
    }

    // 7.1, 7.2: what was saved comes back on the next visit
    [Fact]
    public void A_saved_workspace_loads_as_it_was_saved()
    {
        EnterWorkspace();
        Run("call Note StickyNote.OnSetColor 3\nframes 3\nmove Note 2,1,3\ncall WorkspaceController WorkspaceController.Save\nwait 1");
        Color green = Values.FindByPath("Note/colorButtonParent/green").GetComponent<UnityEngine.UI.Image>().color;
        Run("call RoomController RoomController.GotoStartroom false\nwait 3\ncall RoomController RoomController.EnterWorkspace \"ws-team\" null true\nwait 8");
        Assert.Equal(green, Sticky.noteMesh.sharedMaterial.color);
        Assert.Equal(new Vector3(2, 1, 3), Note.transform.position);
        Assert.Equal("Buy milk", Note.transform.Find("textObject").GetComponent<TMP_Text>().text);
    }

    // 7.3: leaving a changed workspace saves it first
    [Fact]
    public void Leaving_a_dirty_workspace_saves_it()
    {
        EnterWorkspace();
        Run("move Note 0,1,2\nframes 1\ncall RoomController RoomController.GotoStartroom false\nwait 3");
        Assert.True(Logged("Workspace is dirty, Save."));
        Assert.True(Logged("WWWCallback message: Snapshot saved"));
    }

    // 7.6: what another player writes reaches this player's object through its change handlers
    [Fact]
    public void Another_players_changes_to_a_workspace_object_reach_it()
    {
        EnterWorkspace();
        Run("remote join Bob\nremote set Bob Note WorkspaceObject.workspaceObjectName \"Shopping\"\nframes 2");
        Assert.NotNull(Values.FindByPath("Shopping"));
        Run("remote set Bob Shopping WorkspaceObject.mediaObjectScale (2,2,2)\nremote set Bob Shopping StickyNote.noteText \"Buy bread\"\nframes 2");
        GameObject note = Values.FindByPath("Shopping");
        Assert.Equal(new Vector3(2, 2, 2), note.transform.localScale);
        Assert.Equal("Buy bread", note.transform.Find("textObject").GetComponent<TMP_Text>().text);
    }

    // 7.13: Y switches to the runtime editor and back
    [Fact]
    public void The_edit_key_switches_edit_mode_on_and_off()
    {
        EnterWorkspace();
        Run("key Y\nframes 2");
        Assert.True(Values.FindByPath("EditModeController/canvas").activeSelf);
        Assert.True(Values.FindByPath("RuntimeEditor").activeSelf);
        Assert.True(UnityEngine.Object.FindObjectOfType<RTECamera>(true).gameObject.activeSelf);
        Assert.False(Values.FindByPath("Rigs/Desktop/Camera").activeSelf);
        Run("key Y\nframes 2");
        Assert.False(Values.FindByPath("EditModeController/canvas").activeSelf);
        Assert.True(Values.FindByPath("Rigs/Desktop/Camera").activeSelf);
    }

    // 7.14, 7.15, 7.16: the editor's layout (hierarchy | scene | inspector, no menu or footer), a frozen hierarchy, UI scale 2
    [Fact]
    public void The_runtime_editor_is_laid_out_frozen_and_enlarged()
    {
        EnterWorkspace();
        Run("key Y\nframes 2");
        foreach (string window in new[] { "hierarchy", "scene", "inspector", "SceneView" })
            Assert.NotNull(Values.FindByPath("RuntimeEditor/" + window));
        Assert.False(IOC.Resolve<Battlehub.RTEditor.IRTEAppearance>().IsMainMenuActive);
        Assert.False(IOC.Resolve<Battlehub.RTEditor.IRTEAppearance>().IsFooterActive);
        Assert.Equal(2f, IOC.Resolve<Battlehub.RTEditor.ISettingsComponent>().UIScale);
        var tree = Find<Battlehub.UIControls.VirtualizingTreeView>("RuntimeEditor/HierarchyTree");
        Assert.False(tree.CanDrag || tree.CanReorder || tree.CanReparent);
    }

    // 7.17, 7.18: a row selects its object (taking authority), hides and deletes it
    [Fact]
    public void The_object_list_selects_hides_and_deletes_an_object()
    {
        EnterWorkspace();
        Run("key Y\nframes 2\nremote join Bob\nremote set Bob Note StickyNote.noteSize 2\nframes 2");
        Assert.False(Note.GetComponent<Fusion.NetworkObject>().HasStateAuthority);
        Run("click " + Row + "\nframes 2");
        Assert.True(Note.GetComponent<Fusion.NetworkObject>().HasStateAuthority);
        Assert.Contains(Note, IOC.Resolve<IRTE>().Selection.objects);
        Assert.True(Values.FindByPath(Row + "/deleteButton").GetComponent<UnityEngine.UI.Button>().interactable);

        Run("toggle " + Row + "/visibilityToggle on\nframes 1");
        Assert.False(Sticky.noteMesh.enabled);
        Run("toggle " + Row + "/visibilityToggle off\nframes 1");
        Assert.True(Sticky.noteMesh.enabled);

        Run("click " + Row + "/deleteButton\nframes 3");
        Assert.Null(Values.FindByPath("Note"));
        Assert.Null(Values.FindByPath(Row));
        Assert.True(Dirty());
    }

    // 7.18 rules: a remote player's lock is not written back by the rows; the selecting user's toggle writes it with authority
    [Fact]
    public void The_lock_is_written_only_by_the_user_who_selected_the_object()
    {
        EnterWorkspace();
        Run("remote join Bob\nremote set Bob Note WorkspaceObject.mediumIsInteractable false\nframes 2\nkey Y\nframes 2");
        Assert.False(Note.GetComponent<Fusion.NetworkObject>().HasStateAuthority);
        Assert.False(Note.GetComponent<WorkspaceObject>().mediumIsInteractable);
        Run("click " + Row + "\nframes 2\ntoggle " + Row + "/lockToggle off\nframes 2\ntoggle " + Row + "/lockToggle on\nframes 2");
        Assert.True(Note.GetComponent<Fusion.NetworkObject>().HasStateAuthority);
        Assert.True(Note.GetComponent<WorkspaceObject>().mediumIsInteractable);
    }

    // 7.21: the Delete key deletes the object the mouse holds
    [Fact]
    public void The_delete_key_deletes_a_grabbed_object()
    {
        EnterWorkspace();
        Run("call Rigs/Desktop/Camera/SYLERIX_Mouse_Controller SYLERIX_Mouse_Controller.Grab @Note:Grabbable\nframes 2\nkey Delete\nframes 3");
        Assert.Null(Values.FindByPath("Note"));
        Assert.False(WorkspaceController.workspaceObjectsById.ContainsKey(4242));
    }

    // 7.29: holding the note's delete button for 2 s deletes it; letting go earlier keeps it
    [Fact]
    public void Holding_the_notes_delete_button_deletes_it()
    {
        EnterWorkspace();
        Run("call Note StickyNote.OnDeleteButtonHold\nwait 1\ncall Note StickyNote.OnDeleteButtonReleased\nwait 2");
        Assert.NotNull(Values.FindByPath("Note"));
        Assert.Equal(0f, Values.FindByPath("Note/deleteHandler/progressCircle").GetComponent<UnityEngine.UI.Image>().fillAmount);
        Run("call Note StickyNote.OnDeleteButtonHold\nwait 2.5");
        Assert.Null(Values.FindByPath("Note"));
    }

    const string Window = "Canvas/EditWorkspaceWindow";
    const string Team = "{identifier=\"ws-team\",name=\"Team Room\",description=\"Alice's team room\",asset_bundle_identifier=\"meetingroom\",owner_uuid=\"user-alice\"}";

    /// <summary>Alice in the start room with the workspace window open (unless not <paramref name="open"/>), as the room popup opens it.</summary>
    void OpenWindow(Action<JObject> editSeed = null, bool open = true)
    {
        string scene = StartPlatform(data, seed => { NoteInSnapshot(seed); editSeed?.Invoke(seed); }, out server);
        PlayerPrefs.SetString(SpacesPlatformClient.PPREF_AUTH_TOKEN, "alice-token");
        PlayerPrefs.SetString(SpacesPlatformClient.PPREF_USER_EMAIL, "alice@example.com");
        Load("Main_XR_Fusion", scene);
        Run("wait 3" + (open ? "\nset " + Window + " GameObject.active true" : ""));
    }

    const string Tile = Window + "/promptPage/templateButtonHolder/TemplateButton(Clone)";

    /// <summary>The menu's create button opens the window on a tile per template; the seed's one is picked.</summary>
    static void PickTemplate() => Run("click Rigs/Desktop/StartMenu/MainMenu/button_CreateWorkspace\nwait 1\nclick " + Tile + "/templateButton");

    JObject Platform(string path)
    {
        using var http = new System.Net.Http.HttpClient();
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "alice-token");
        var answer = http.GetAsync(server.BaseUrl + path).Result;
        return answer.IsSuccessStatusCode ? JObject.Parse(answer.Content.ReadAsStringAsync().Result) : null;
    }

    static string Text(string path) => Values.FindByPath(path).GetComponent<TMP_Text>().text;

    // 7.7, 7.12: the menu's create button opens the window on the platform's template tiles; the picked template's
    // workspace is created (once) and listed with its owner
    [Fact]
    public void A_workspace_is_created_from_a_template_and_listed()
    {
        // Alice wears a built-in avatar, so her menu opens on the workspace list (a user without one gets the profile).
        OpenWindow(seed => seed["users"][0]["rpm_avatar_id"] = "avatarbuiltin00000000001", open: false);
        PickTemplate();
        Assert.Equal("Meeting", Text(Tile + "/nameText"));
        Assert.Equal("Meeting", Text(Window + "/templateName"));
        Run("type " + Window + "/createWorkspaceName \"Project X\"\ntype " + Window + "/createWorkspaceDescription \"Our project\"\nclick " + Window + "/createButton\nwait 1");
        JToken created = Platform("workspaces")["workspaces"].Single(w => (string)w["name"] == "Project X");
        Assert.Equal("meetingroom", (string)created["asset_bundle_identifier"]);

        Transform list = Values.FindByPath("Rigs/Desktop/StartMenu/MainMenu/content_Workspaces/workspaceListHolder").transform;
        Transform row = Enumerable.Range(0, list.childCount).Select(list.GetChild).Single(r => r.Find("nameText").GetComponent<TMP_Text>().text == "Project X");
        Assert.Equal("Our project", row.Find("descriptionText").GetComponent<TMP_Text>().text);
        Assert.Equal("Alice (alice)", row.Find("ownerText").GetComponent<TMP_Text>().text);
    }

    // 7.7 rules: an event participant may not create a workspace
    [Fact]
    public void An_event_participant_is_refused_creating_a_workspace()
    {
        string scene = StartPlatform(data, null, out server);
        Load("Main_XR_Fusion", scene);
        Run("wait 3");
        foreach (var (step, answer) in new[] { ("StartEditEventCode", "EVENT1"), ("StartEditUsername", "bob"), ("StartEditLoginCode", "4711") })
            Run("call Rigs/Desktop/StartMenu/StartWelcomeRegister WelcomeUI." + step + "\ntype Canvas/ModalInputDialog/desktopDialog/inputField \"" + answer + "\"\ncall Canvas/ModalInputDialog ModalInputDialog.OnOK\nwait 1");
        Run("wait 3");
        PickTemplate();
        Run("type " + Window + "/createWorkspaceName \"Bob's\"\nclick " + Window + "/createButton\nwait 1");
        Assert.Equal("permission denied", Text("Canvas/InfoPopup/messageText"));
        Assert.DoesNotContain(Platform("workspaces")["workspaces"], w => (string)w["name"] == "Bob's");
    }

    // 7.8: renaming and describing a workspace saves it and updates the room popup
    [Fact]
    public void A_workspace_is_renamed_and_described()
    {
        OpenWindow();
        Run("call " + Window + " Spaces.Workspace.UI.EditWorkspaceWindowController.Setup_EditWorkspace " + Team);
        Assert.Equal("Team Room", Values.FindByPath(Window + "/editWorkspaceName").GetComponent<TMP_InputField>().text);
        Run("type " + Window + "/editWorkspaceName \"Team HQ\"\ntype " + Window + "/editWorkspaceDescription \"Where we meet\"\nclick " + Window + "/editButton\nwait 1");
        JToken ws = Platform("workspaces/ws-team")["workspace"];
        Assert.Equal("Team HQ", (string)ws["name"]);
        Assert.Equal("Where we meet", (string)ws["description"]);
        Assert.Equal("Team HQ", Spaces.RoomEnteringPopup.Instance.roomName.text);
    }

    // 7.9: deleting asks first, then the workspace is gone
    [Fact]
    public void A_workspace_is_deleted_after_confirming()
    {
        OpenWindow();
        Run("call " + Window + " Spaces.Workspace.UI.EditWorkspaceWindowController.Setup_EditWorkspace " + Team + "\nclick " + Window + "/editWorkspaceDeleteButton\nframes 1");
        Assert.NotNull(Platform("workspaces/ws-team"));
        Run("click Rigs/Desktop/StartMenu/ConfirmDialog/confirmButton\nwait 1");
        Assert.Null(Platform("workspaces/ws-team"));
    }

    // 7.10: a user found by search is added, the workspace made public, both saved
    [Fact]
    public void Workspace_access_adds_a_searched_user_and_the_public_flag()
    {
        OpenWindow(seed => ((JArray)seed["users"]).Add(JObject.Parse(@"{""uuid"":""user-carol"",""email"":""carol@example.com"",""username"":""Carol"",""unique_username"":""carol"",""org_name"":""Demo Org""}")));
        Run("call " + Window + " Spaces.Workspace.UI.EditWorkspaceWindowController.Setup_AccessWorkspace " + Team + " []\n" +
            "type " + Window + "/userNameSearch \"car\"\nwait 1");
        Transform suggestions = Values.FindByPath(Window + "/userSuggestionDropdownHolder").transform;
        Assert.Equal(1, suggestions.childCount);
        Run("click " + Window + "/userSuggestionDropdownHolder/UserRow(Clone)/Button\nframes 1\ntoggle " + Window + "/workspacePublicToggle on\nclick " + Window + "/saveAccessChangesButton\nwait 1");
        JToken ws = Platform("workspaces/ws-team");
        Assert.True((bool)ws["workspace"]["is_public"]);
        Assert.Contains(ws["app_users"], u => (string)u["uuid"] == "user-carol");

        // and removed again: the member's row, then save
        Run("set " + Window + " GameObject.active true\ncall " + Window + " Spaces.Workspace.UI.EditWorkspaceWindowController.Setup_AccessWorkspace " + Team + " [{uuid=\"user-carol\",username=\"Carol\"}]\n" +
            "click " + Window + "/userListHolder/UserRow(Clone)/Button\nframes 1\nclick " + Window + "/saveAccessChangesButton\nwait 1");
        Assert.Empty(Platform("workspaces/ws-team")["app_users"]);

        // a member update the platform refuses (the member's account is gone) keeps the window open with the change
        Run("set " + Window + " GameObject.active true\ncall " + Window + " Spaces.Workspace.UI.EditWorkspaceWindowController.Setup_AccessWorkspace " + Team + " [{uuid=\"user-gone\",username=\"Gone\"}]\n" +
            "click " + Window + "/userListHolder/UserRow(Clone)/Button\nframes 1\nclick " + Window + "/saveAccessChangesButton\nwait 1");
        Assert.True(Values.FindByPath(Window).activeSelf);
    }

    // 7.11: a generated invite code is shown
    [Fact]
    public void An_invite_code_is_generated_and_shown()
    {
        OpenWindow();
        Run("call " + Window + " Spaces.Workspace.UI.EditWorkspaceWindowController.Setup_InviteCode " + Team + "\nclick " + Window + "/generateInviteCodeButton\nwait 1");
        string code = (string)Platform("workspaces/ws-team")["workspace"]["invite_code"];
        Assert.False(string.IsNullOrEmpty(code));
        Assert.Equal(code, Values.FindByPath(Window + "/inviteCodeField").GetComponent<TMP_InputField>().text);
    }

    /// <summary>Adds a portal, a link button ("Docs", https://example.org) and a cube to the seed's snapshot.</summary>
    static void BuiltInsInSnapshot(JObject seed)
    {
        JArray objects = (JArray)seed["workspaces"][0]["snapshot"]["data"];
        foreach (var (name, id, extra) in new[] { ("Portal", 11, ""), ("LinkButton", 12, @",""textFieldContent"":""Docs"",""link"":""https://example.org"""), ("Cube", 13, "") })
            objects.Add(JObject.Parse(@"{""name"":""" + name + @""",""id"":" + id + @",""type"":1,""position"":{""x"":" + (id - 11) + @",""y"":1,""z"":2},
                ""rotation"":{""x"":0,""y"":0,""z"":0,""w"":1},""scale"":{""x"":1,""y"":1,""z"":1},""isInteractable"":true" + extra + "}"));
    }

    /// <summary>Selects the object in the runtime editor, as a click in its scene view does.</summary>
    static void SelectInEditor(string path) => IOC.Resolve<IRTE>().Selection.objects = new UnityEngine.Object[] { Values.FindByPath(path) };

    /// <summary>Sets an inspector row of the selected object's component T (or presses a button row), as the runtime inspector does.</summary>
    static void InspectorRow<T>(string label, object value = null)
    {
        var editor = ((Battlehub.RTEditor.RuntimeEditor)IOC.Resolve<Battlehub.RTEditor.IRuntimeEditor>()).ComponentEditors.Single(e => e.Components[0] is T);
        var row = editor.Properties.Single(p => p.Label == label);
        if (row.MemberInfo is PropertyInfo property)
            property.SetValue(row.Targets[0], value);
        else
            ((MethodInfo)row.MemberInfo).Invoke(row.Targets[0], null);
    }

    static WorkspaceObject Wo(string path) => Values.FindByPath(path).GetComponent<WorkspaceObject>();

    // 7.22, 7.23: the portal's rows set public access and open the workspace browser; a pick saves the target, names the
    // portal after it and closes the browser; a title set in its row shows on its labels (not the "Lock" one) and is kept on a new pick
    [Fact]
    public void A_portal_is_set_up_in_the_inspector_and_its_workspace_picked_in_the_browser()
    {
        EnterWorkspace(BuiltInsInSnapshot);
        Run("key Y\nframes 2");
        SelectInEditor("Portal");
        InspectorRow<PortalSettings>("Allow Public Access", false);
        InspectorRow<PortalSettings>("Open Workspace Browser");
        Run("wait 1\nclick RuntimeEditor/Popup/SpacesWorkspaceBrowserRTE/workspaceListHolder/WorkspaceListEntry(Clone)/openWorkSpacePopupButton\nframes 2");
        Assert.Equal("ws-team", Wo("Portal").portalWSIdentifier);
        Assert.Equal("Team Room", Wo("Portal").portalTitle);
        Assert.False(Wo("Portal").portalAllowPublicAccess);
        Assert.Equal("Team Room", Find<PortalSettings>("Portal").WorkspaceName);
        Assert.Equal("Team Room", Text("Portal/gate/title"));
        Assert.Null(Values.FindByPath("RuntimeEditor/Popup"));

        SelectInEditor("Portal");
        InspectorRow<PortalSettings>("Portal Title", "Team Gate");
        InspectorRow<PortalSettings>("Open Workspace Browser");
        Run("wait 1\nclick RuntimeEditor/Popup/SpacesWorkspaceBrowserRTE/workspaceListHolder/WorkspaceListEntry(Clone)/openWorkSpacePopupButton\nframes 2");
        Assert.Equal("Team Gate", Wo("Portal").portalTitle);
        Assert.Equal("Team Gate", Text("Portal/gate/title"));
        Assert.Equal("", Text("Portal/gate/lockIcon"));
    }

    // 7.24: the link button comes back with its text and URL; its rows set new ones, a URL without scheme gets "https://"
    [Fact]
    public void A_link_buttons_text_and_url_are_set_in_the_inspector()
    {
        EnterWorkspace(BuiltInsInSnapshot);
        Assert.Equal("Docs", Text("LinkButton/button/label"));
        Assert.Equal("https://example.org", Find<Melritec.Spaces.UILinkButton>("LinkButton/button").url);
        Run("key Y\nframes 2");
        SelectInEditor("LinkButton");
        InspectorRow<LinkButtonSettings>("Button Text", "Read");
        InspectorRow<LinkButtonSettings>("Link URL", "example.com/docs");
        Assert.Equal("Read", Wo("LinkButton").textFieldContent);
        Assert.Equal("Read", Text("LinkButton/button/label"));
        Assert.Equal("https://example.com/docs", Wo("LinkButton").link);
        Assert.Equal("https://example.com/docs", Find<Melritec.Spaces.UILinkButton>("LinkButton/button").url);
        InspectorRow<LinkButtonSettings>("Link URL", "http://example.com");
        Assert.Equal("http://example.com", Wo("LinkButton").link);
        InspectorRow<LinkButtonSettings>("Link URL", "www.example.com");
        Assert.Equal("https://www.example.com", Wo("LinkButton").link);
    }

    // 7.25: the "Color" row tints every renderer and networks the colour; when the property goes, the colours come back
    [Fact]
    public void An_object_is_recoloured_and_its_colours_restored_when_the_property_goes()
    {
        EnterWorkspace(BuiltInsInSnapshot);
        Color original = Find<MeshRenderer>("Cube").sharedMaterial.color;
        Run("key Y\nframes 2");
        SelectInEditor("Cube");
        InspectorRow<SpacesColorProperty>("Color", Color.red);
        Run("frames 2");
        Assert.Equal(Color.red, Wo("Cube").color);
        Assert.True(Wo("Cube").hasColorProperty);
        Assert.Equal(Color.red, Find<MeshRenderer>("Cube").sharedMaterial.color);
        Assert.Equal(Color.red, Find<MeshRenderer>("Cube/side").sharedMaterial.color);

        Run("remote join Bob\nremote set Bob Cube WorkspaceObject.hasColorProperty false\nframes 3");
        Assert.Null(Values.FindByPath("Cube").GetComponent<SpacesColorProperty>());
        Assert.Equal(original, Find<MeshRenderer>("Cube").sharedMaterial.color);
        Assert.Equal(original, Find<MeshRenderer>("Cube/side").sharedMaterial.color);
    }

    // 7.26: the live preview tints the first colour property; white is skipped
    [Fact]
    public void A_picked_colour_is_previewed_on_the_object()
    {
        EnterWorkspace(BuiltInsInSnapshot);
        Run("object Preview SpacesColorLivePreview\ncall Preview SpacesColorLivePreview.OnColorChanged 0,0,1\nframes 2");
        Assert.Equal(Color.blue, Find<MeshRenderer>("Cube").sharedMaterial.color);
        Assert.Equal(Color.blue, Wo("Cube").color);
        Run("call Preview SpacesColorLivePreview.OnColorChanged 1,1,1\nframes 2");
        Assert.Equal(Color.blue, Find<MeshRenderer>("Cube").sharedMaterial.color);
    }

    // 7.19: a hierarchy row's lock toggle shows the object's networked lock, takes authority from another player and writes it;
    // a destroyed row no longer listens to the object
    [Fact]
    public void The_hierarchy_lock_toggle_takes_authority_and_follows_remote_changes()
    {
        EnterWorkspace(BuiltInsInSnapshot);
        Run("remote join Bob\nremote set Bob Cube WorkspaceObject.mediumIsInteractable true\nframes 2\n" +
            "object Rows\nset Rows GameObject.active false\n" +
            "object Rows/Row Battlehub.UIControls.VirtualizingTreeViewItem Melritec.Spaces.SpacesEditmodeObjectLocker\nobject Rows/Row/toggle Spaces_UI_Toggle\n" +
            "set Rows/Row Melritec.Spaces.SpacesEditmodeObjectLocker.toggle @Rows/Row/toggle\n" +
            "set Rows/Row Battlehub.UIControls.VirtualizingTreeViewItem.Item @Cube:ExposeToEditor\nset Rows GameObject.active true\nframes 2");
        var toggle = Find<Spaces_UI_Toggle>("Rows/Row/toggle");
        Assert.True(toggle.isOn);
        Assert.False(Values.FindByPath("Cube").GetComponent<Fusion.NetworkObject>().HasStateAuthority);
        Run("toggle Rows/Row/toggle off\nframes 3");
        Assert.True(Values.FindByPath("Cube").GetComponent<Fusion.NetworkObject>().HasStateAuthority);
        Assert.False(Wo("Cube").mediumIsInteractable);
        Run("remote set Bob Cube WorkspaceObject.mediumIsInteractable true\nframes 2");
        Assert.True(toggle.isOn);
        UnityEngine.Object.Destroy(Values.FindByPath("Rows"));
        Run("frames 1");
        Assert.Null(Wo("Cube").OnInteractabilityChanged);
    }

    // 7.21: in VR the hand that touches an object grabs it with the trigger; holding the primary button 3 s then deletes it, with
    // the hand's progress circle; letting go earlier keeps it
    [Fact]
    public void Holding_the_xr_primary_button_deletes_a_grabbed_object()
    {
        Run("device Head \"Oculus Quest\"\ndevice RightHand \"Oculus Touch Controller\"");
        EnterWorkspace(BuiltInsInSnapshot);
        Run("move Rigs/VR/RightHand 2,1,2\nframes 2\nhold RightHand.triggerButton\nframes 2");
        Assert.True(Find<Pritatec.Grabbable>("Cube").IsGrabbed);
        Run("hold RightHand.primaryButton\nwait 1");
        var circle = Find<UnityEngine.UI.Image>("Rigs/VR/RightHand/Canvas/progressCircle");
        Assert.True(circle.gameObject.activeInHierarchy);
        Assert.InRange(circle.fillAmount, 0.3f, 0.4f);
        Run("release RightHand.primaryButton\nframes 2");
        Assert.Equal(0f, circle.fillAmount);
        Assert.NotNull(Values.FindByPath("Cube"));
        Run("hold RightHand.primaryButton\nwait 3.2");
        Assert.Null(Values.FindByPath("Cube"));
        Assert.False(WorkspaceController.workspaceObjectsById.ContainsKey(13));
    }

    // 7.30-7.33 (dev helpers): the bounds box matches the collider and shows in edit mode, the selection gizmo groups its
    // handles and puts its corners on the collider's, RecalculateCollider fits the renderers, DumpJSON logs the snapshot
    // (the rescaled cube still unsaved), AddBoxCollider adds a collider
    [Fact]
    public void The_dev_helpers_draw_bounds_and_dump_the_workspace()
    {
        EnterWorkspace(BuiltInsInSnapshot);
        Run("key Y\nframes 2\nset Cube Transform.localScale 2,1,1\nobject Cube BoundsGizmo\nframes 1");
        Transform box = Find<BoundsGizmo>("Cube").GetType().GetField("boundingBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Find<BoundsGizmo>("Cube")) is GameObject b ? b.transform : null;
        Assert.Equal(new Vector3(2, 1, 1), box.localScale);
        Assert.False(box.gameObject.activeSelf);
        Run("call Cube BoundsGizmo.ToggleBox true");
        Assert.True(box.gameObject.activeSelf);

        Run("object Cube/side SelectionGizmo\nframes 1");
        Assert.Equal(8, Find<SelectionGizmo>("Cube/side").bound.Corners.Length);
        Bounds side = Find<BoxCollider>("Cube/side").bounds;
        Assert.Equal(new[] { side.min, side.max }, new[] { Find<SelectionGizmo>("Cube/side").bound.Corners[2], Find<SelectionGizmo>("Cube/side").bound.Corners[5] });
        Assert.NotNull(Values.FindByPath("Cube/side/BoundTransforms/Corners"));

        Run("call WorkspaceController WorkspaceController.DumpJSON");
        Assert.Contains(Runtime.Log, l => l.Contains("\"name\": \"Portal\""));
        Assert.True(Dirty());

        Run("call Cube ModifiableObject.RecalculateCollider");
        Bounds both = Find<MeshRenderer>("Cube").bounds;
        both.Encapsulate(Find<MeshRenderer>("Cube/side").bounds);
        Assert.Equal(both.size, Find<BoxCollider>("Cube").bounds.size);

        int colliders = Values.FindByPath("Cube").GetComponents<BoxCollider>().Length;
        Run("call Cube ModifiableObject.AddBoxCollider");
        Assert.Equal(colliders + 1, Values.FindByPath("Cube").GetComponents<BoxCollider>().Length);
    }
}
