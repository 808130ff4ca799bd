using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Melritec.Spaces;
using Melritec.Spaces.Platform;
using Newtonsoft.Json.Linq;
using Platform.StandIn;
using SFB;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Area 8 (media): the main scene's media centre against the platform stand-in, logged in as alice
/// (a stored login), with a PNG and a PDF of hers in the seed.
/// </summary>
public class MediaTests : EngineTest, IDisposable
{
    const string Centre = "Rigs/Desktop/StartMenu/MainMenu/content_MediaCenter";
    const string Rows = Centre + "/List/listParent";

    readonly string data = Path.Combine(Path.GetTempPath(), "media-" + Guid.NewGuid().ToString("N"));
    PlatformServer server;

    public MediaTests()
    {
        string scene = StartPlatform(data, seed =>
        {
            System.IO.File.WriteAllBytes(Path.Combine(data, "doc.pdf"), System.Text.Encoding.ASCII.GetBytes("%PDF-1.4 doc"));
            seed["media"] = new JArray(new JObject { ["identifier"] = "media-doc", ["name"] = "doc.pdf", ["owner"] = "alice", ["file"] = "doc.pdf" });
        }, out server);
        server.Output = _ => { };

        PlayerPrefs.SetString(SpacesPlatformClient.PPREF_AUTH_TOKEN, "alice-token");
        PlayerPrefs.SetString(SpacesPlatformClient.PPREF_USER_EMAIL, "alice@example.com");
        SFB.StandIn.Dialogs.Install();
        // The built-in avatars, as the README's start registers them: alice has none, so her menu opens on the profile,
        // which gives her one of them.
        for (int i = 1; i <= 4; i++) ReadyPlayerMe.StandIn.AvatarService.Register("avatarbuiltin0000000000" + i);

        Load("Main_XR_Fusion", scene);
        Run("wait 3\nclick Rigs/Desktop/StartMenu/MainMenu/button_MediaCenter\nwait 1");
    }

    public void Dispose()
    {
        server.Stop();
        Runtime.Reset();
        Directory.Delete(data, true);
    }

    /// <summary>The media list as the server keeps it for alice.</summary>
    JArray ServerMedia()
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + PlayerPrefs.GetString(SpacesPlatformClient.PPREF_AUTH_TOKEN));
        return (JArray)JObject.Parse(http.GetStringAsync(server.BaseUrl + "media").Result)["media_objects"];
    }

    static bool Exists(string path) => Values.FindByPath(path) != null;

    static bool PopupShown => Values.FindByPath("MediaController/loadingPopup").activeSelf;

    /// <summary>
    /// Runs frames until the condition holds (at most 15 s of real time): the file dialogs answer on the thread pool,
    /// so their continuations arrive in real time, not game time.
    /// </summary>
    string MakeFile(string name, int size)
    {
        string path = Path.Combine(data, name);
        System.IO.File.WriteAllBytes(path, new byte[size]);
        return path;
    }

    // 8.1: the user picks a file in the media centre; it is uploaded and the list shows it.
    [Fact]
    public void UploadFromFileDialogListsIt()
    {
        Assert.True(Exists(Rows + "/doc.pdf"));
        StandaloneFileBrowser.OpenFilePanelAnswer = new[] { MakeFile("pic.png", 100) };
        Run("call MediaController MediaController.OnButtonUpload");
        Assert.True(Until(() => Exists(Rows + "/pic.png")));
        Assert.Contains(ServerMedia(), m => (string)m["name"] == "pic.png" && (string)m["mime_type"] == "image/png");
        Assert.True(Until(() => !PopupShown));
    }

    // 8.5: a type switched off in the filter leaves its media out of the list.
    [Fact]
    public void FilterHidesAType()
    {
        Run("toggle " + Centre + "/Filter/filterPanel/pdf off");
        Assert.Equal(0, MediaListFilter.FilterValue & (int)MediaController.MediaType.pdf);
        Assert.False(MediaListFilter.MatchFilter(MediaController.MediaType.pdf));
        Run("wait 1");
        Assert.False(Exists(Rows + "/doc.pdf"));
        Run("toggle " + Centre + "/Filter/filterPanel/pdf on\nwait 1");
        Assert.True(Exists(Rows + "/doc.pdf"));
    }

    // 8.4: a row's public toggle changes the medium's access; a PDF row saves the file where the user says.
    [Fact]
    public void AccessToggleAndPdfDownload()
    {
        Run("toggle " + Rows + "/doc.pdf/IsPublic on\nwait 1");
        Assert.True((bool)ServerMedia().Single(m => (string)m["name"] == "doc.pdf")["is_public"]);

        string target = Path.Combine(data, "saved.pdf");
        StandaloneFileBrowser.SaveFilePanelAnswer = target;
        Run("click " + Rows + "/doc.pdf");
        Assert.True(Until(() => System.IO.File.Exists(target)));
        Assert.Equal("%PDF-1.4 doc", System.IO.File.ReadAllText(target));
        Assert.True(Until(() => !PopupShown));
    }

    // Rules of the upload: over the size limit nothing is sent and the user is told the limit; a cancelled dialog sends
    // nothing; a failed upload ends with the failure shown, then the popup closes.
    [Fact]
    public void UploadRules()
    {
        StandaloneFileBrowser.OpenFilePanelAnswer = new[] { MakeFile("big.png", 5 * 1048576 + 1) };
        Run("call MediaController MediaController.OnButtonUpload");
        Assert.True(Until(() => Find<TMP_Text>("Canvas/InfoPopup/messageText").text == "The file is too large to upload. \n(5 MB)"));
        Assert.Single(ServerMedia());

        StandaloneFileBrowser.OpenFilePanelAnswer = null;
        Run("call MediaController MediaController.OnButtonUpload\nwait 2");
        Assert.Single(ServerMedia());

        server.Stop();
        StandaloneFileBrowser.OpenFilePanelAnswer = new[] { MakeFile("pic.png", 100) };
        Run("call MediaController MediaController.OnButtonUpload");
        Assert.True(Until(() => PopupShown));
        Assert.True(Until(() => !PopupShown));
        Assert.Contains(Runtime.Log, l => l.Contains("POST") && l.Contains("media"));
    }

    // Journal (8.18-8.24): the main scene started again against a server of its own, logged in as the event user bob
    // (EVENT1 / bob / 4711) through the welcome screen; bob owns a small PNG.
    const string Journal = "Canvas/Journal/Panel";
    const string Entries = Journal + "/Entries";

    /// <summary>
    /// Starts the main scene again against a server of its own (PlayerPrefs in their own folder), whose seed has a
    /// 4x2 PNG for bob and one for alice, and what <paramref name="edit"/> adds.
    /// </summary>
    void Restart(Action<JObject, string> edit)
    {
        server.Stop();
        Runtime.Reset();
        string folder = Path.Combine(data, "restart");
        string scene = StartPlatform(folder, seed =>
        {
            System.IO.File.WriteAllBytes(Path.Combine(folder, "pic.png"), Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAIAAADwyuo0AAAAEElEQVR4nGP4z8AARwzIHABvqgf5gNwAKAAAAABJRU5ErkJggg=="));
            seed["media"] = new JArray(new JObject { ["identifier"] = "media-pic", ["name"] = "pic.png", ["owner"] = "bob", ["file"] = "pic.png" },
                new JObject { ["identifier"] = "media-apic", ["name"] = "wide.png", ["owner"] = "alice", ["file"] = "pic.png" });
            edit?.Invoke(seed, folder);
        }, out server);
        server.Output = _ => { };
        SFB.StandIn.Dialogs.Install();
        Load("Main_XR_Fusion", scene);
    }

    void StartAsEventUser(JObject journal = null)
    {
        foreach (string name in new[] { "cachedJournalJson", "initialLoadCompleted", "journalModifiedSinceLastSave" })
            typeof(JournalController).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Restart((seed, _) =>
        {
            if (journal != null) seed["journals"] = new JArray(new JObject { ["owner"] = "bob", ["title"] = journal["title"], ["JSON"] = journal.ToString() });
        });
        Run("wait 3");
        foreach (string answer in new[] { "EventCode EVENT1", "Username bob", "LoginCode 4711" })
            Run("call Rigs/Desktop/StartMenu/StartWelcomeRegister WelcomeUI.StartEdit" + answer.Split(' ')[0] +
                "\ntype Canvas/ModalInputDialog/desktopDialog/inputField \"" + answer.Split(' ')[1] + "\"\ncall Canvas/ModalInputDialog ModalInputDialog.OnOK\nwait 1");
        Run("wait 4");
    }

    /// <summary>Bob's journal as the server keeps it.</summary>
    JObject ServerJournal()
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + PlayerPrefs.GetString(SpacesPlatformClient.PPREF_AUTH_TOKEN));
        string json = (string)JObject.Parse(http.GetStringAsync(server.BaseUrl + "journal").Result)["journal"]["JSON"];
        return json == "" ? null : JObject.Parse(json);
    }

    static bool JournalOpen => Values.FindByPath(Journal).activeSelf;

    static Transform[] JournalEntries => Values.FindByPath(Entries).transform.Cast<Transform>().ToArray();

    // 8.18-8.21, 8.23: the journal loads at the start (panel closed), the button opens it with the entries, typing turns
    // the hotkeys off, an entry added below lands below, Escape closes and saves the changed journal, an unchanged one is
    // not sent again.
    [Fact]
    public void JournalOpensWithItsEntriesAndSavesEdits()
    {
        StartAsEventUser(JObject.Parse("{title: 'Old', entries: [{type: 'text', content: 'hello'}, {type: 'image', content: 'media-pic'}]}"));
        Assert.True(Values.FindByPath("Canvas/JournalToggleButton").activeSelf);
        Run("click Canvas/JournalToggleButton\nwait 2");
        Assert.True(JournalOpen);
        Assert.Equal("Old", Find<TMP_InputField>(Journal + "/Title").text);
        Assert.Equal(new[] { "JournalText(Clone)", "JournalImage(Clone)" }, JournalEntries.Select(e => e.name));
        Assert.NotNull(JournalEntries[1].GetComponentInChildren<RawImage>().texture);

        Run("type " + Entries + "/JournalText(Clone)/inputField \"hello world\"");
        Assert.Contains(Runtime.Log, l => l.Contains("Disable Hotkeys"));
        Run("call JournalController JournalController.SetTitle \"New\"");
        JournalEntries[0].GetComponent<JournalEntry>().AddTextFieldBelow();
        Assert.Equal(new[] { "JournalText(Clone)", "JournalText(Clone)", "JournalImage(Clone)" }, JournalEntries.Select(e => e.name));
        Run("key Escape\nwait 2");
        Assert.False(JournalOpen);
        Assert.Equal("{\"title\":\"New\",\"entries\":[{\"type\":\"text\",\"content\":\"hello world\"},{\"type\":\"text\",\"content\":\"\"},{\"type\":\"image\",\"content\":\"media-pic\"}]}",
            ServerJournal().ToString(Newtonsoft.Json.Formatting.None));

        Run("click Canvas/JournalToggleButton\nwait 1\nclick Canvas/JournalToggleButton\nwait 1");
        Assert.Contains(Runtime.Log, l => l.Contains("Using RAM cached journal"));
        Assert.Contains(Runtime.Log, l => l.Contains("Journal content unchanged, skipping save"));
        Assert.DoesNotContain(Runtime.Log, l => l.StartsWith("[Exception]") && l.Contains("Journal"));

        // A save that fails is kept: reopened with the server back, the edit shows and the next close sends it.
        Run("click Canvas/JournalToggleButton\nwait 1\ntype " + Entries + "/JournalText(Clone)/inputField \"offline edit\"");
        server.Stop();
        Run("key Escape");
        Assert.True(Until(() => Runtime.Log.Any(l => l.Contains("Failed to save Journal"))));
        server.Start();
        Run("click Canvas/JournalToggleButton\nwait 1");
        Assert.Equal("offline edit", JournalEntries[0].GetComponent<JournalTextField>().GetText());
        Run("key Escape");
        Assert.True(Until(() => (string)ServerJournal()["entries"][0]["content"] == "offline edit"));
    }

    // 8.17, 8.22, 8.24: a screenshot from the journal is uploaded as "yyyy-MM-dd_HH-mm.jpg" and becomes an image entry;
    // the PDF export is saved where the user says.
    [Fact]
    public void JournalScreenshotEntryAndPdfExport()
    {
        StartAsEventUser();
        Run("click Canvas/JournalToggleButton\nwait 1\ncall JournalController JournalController.AddScreenshotOnTop\nwait 6");
        JournalImageField shot() => JournalEntries.Select(e => e.GetComponent<JournalImageField>()).SingleOrDefault(f => f != null);
        Assert.True(Until(() => shot()?.GetImageID() != null));
        Assert.True(JournalOpen);
        string id = shot().GetImageID();
        Assert.Matches(@"^\d{4}-\d\d-\d\d_\d\d-\d\d\.jpg$", (string)ServerMedia().Single(m => (string)m["identifier"] == id)["name"]);

        string target = Path.Combine(data, "journal.pdf");
        StandaloneFileBrowser.SaveFilePanelAnswer = target;
        Run("call JournalController JournalController.DownloadPDF");
        Assert.True(Until(() => System.IO.File.Exists(target)));
        Assert.StartsWith("%PDF", System.IO.File.ReadAllText(target));
        Assert.Equal(id, (string)ServerJournal()["entries"].Single(e => (string)e["type"] == "image")["content"]);

        // An image picked in the browser, which closes before it has loaded, stays and gets its image.
        Run("call JournalController JournalController.AddImageFieldOnTop\nwait 2\nclick " + Journal + "/Browser/List/listParent/pic.png\ncall JournalController JournalController.CloseMediaBrowser");
        Assert.True(Until(() => JournalEntries.Any(e => e.GetComponent<JournalImageField>()?.GetImageID() == "media-pic" && e.GetComponentInChildren<RawImage>().texture != null)));
    }

    // Journal rules: a user who is no event user gets neither the button nor the panel; with the server unreachable the
    // journal comes from Journal.json in the data folder.
    [Fact]
    public void JournalRules()
    {
        Assert.False(Values.FindByPath("Canvas/JournalToggleButton").activeSelf);
        Run("call JournalController JournalController.ToggleJournal");
        Assert.False(JournalOpen);
        Assert.Contains(Runtime.Log, l => l.Contains("Won't open Journal"));

        StartAsEventUser();
        System.IO.File.WriteAllText(Path.Combine(Application.persistentDataPath, "Journal.json"), "{\"title\":\"Offline\",\"entries\":[{\"type\":\"text\",\"content\":\"saved here\"}]}");
        server.Stop();
        Run("click Canvas/JournalToggleButton");
        Assert.True(Until(() => Find<TMP_InputField>(Journal + "/Title").text == "Offline"));
        Assert.Equal("saved here", JournalEntries.Single().GetComponent<JournalTextField>().GetText());
    }

    // 8.3: a workspace's image medium shows on its quad at the image's aspect; a GLB medium is read through the glTF
    // reader into child objects and gets a collider; one that is no model fails to its object.
    [Fact]
    public void WorkspaceMediaShowImageAtAspectAndModel()
    {
        Restart((seed, folder) =>
        {
            System.IO.File.WriteAllBytes(Path.Combine(folder, "tri.glb"), Convert.FromBase64String(TriangleGlb));
            PlayerPrefs.SetString(SpacesPlatformClient.PPREF_AUTH_TOKEN, "alice-token");
            PlayerPrefs.SetString(SpacesPlatformClient.PPREF_USER_EMAIL, "alice@example.com");
            ((JArray)seed["media"]).Add(new JObject { ["identifier"] = "media-tri", ["name"] = "tri.glb", ["owner"] = "alice", ["file"] = "tri.glb" });
            ((JArray)seed["media"]).Add(new JObject { ["identifier"] = "media-bad", ["name"] = "bad.glb", ["owner"] = "alice", ["file"] = "pic.png" });
            seed["workspaces"][0]["snapshot"] = JObject.Parse(@"{data: [
                {name: 'wide.png', id: 11, type: 0, identifier: 'media-apic', mediumType: 4, position: {x: 0, y: 1, z: 2}, isInteractable: true},
                {name: 'tri.glb', id: 12, type: 0, identifier: 'media-tri', mediumType: 2, position: {x: 2, y: 1, z: 2}, isInteractable: true},
                {name: 'bad.glb', id: 13, type: 0, identifier: 'media-bad', mediumType: 2, position: {x: 4, y: 1, z: 2}, isInteractable: true}]}");
        });
        Run("wait 3\ncall RoomController RoomController.EnterWorkspace \"ws-team\" null true\nwait 8");
        Transform quad = Values.FindByPath("wide.png/Quad").transform;
        Assert.Equal(new Vector3(2, 1, 1), quad.localScale);
        Assert.NotNull(quad.GetComponent<MeshRenderer>().material.mainTexture);
        GameObject model = Values.FindByPath("tri.glb");
        Assert.True(Until(() => model.GetComponent<BoxCollider>() != null));
        Assert.NotEmpty(model.transform.Cast<Transform>());
        Assert.True(Until(() => Runtime.Log.Any(l => l.Contains("Loading failed, abort"))));
    }

    // 8.7-8.9, 8.11, 8.12: a room's content holder gets a networked wall in its place with a page per item (a media id
    // resolved through the platform, a URL, a Google Drive video link made direct); an image that fails shows the error
    // sprite; paging reaches the other players' value and theirs this one.
    [Fact]
    public void RoomMediaWallBuildsItsPagesAndPagesTogether()
    {
        Restart((seed, folder) =>
        {
            PlayerPrefs.SetString(SpacesPlatformClient.PPREF_AUTH_TOKEN, "alice-token");
            PlayerPrefs.SetString(SpacesPlatformClient.PPREF_USER_EMAIL, "alice@example.com");
        });
        Runtime.SceneSources["Lab"] = Floor + "object Wall MediaWall SpacesNetworkIdentity MeshRenderer\nset Wall SpacesNetworkIdentity.netId 31\n" +
            "set Wall Transform.localPosition 0,1,3\nset Wall MediaWall.mediaContent [{type=IMAGE,fileURL=\"media-apic\"}," +
            "{type=IMAGE,fileURL=\"" + server.BaseUrl + "files/media/none/x.png\"},{type=VIDEO,fileURL=\"https://drive.google.com/file/d/ABC_12-x/view?usp=sharing\"}]";
        Run("wait 3\ncall RoomController RoomController.EnterRoom \"lab\" \"Lab\" BuiltIn true null null\nwait 8");
        const string Wall = "MediaWall(Clone)";
        Assert.False(Values.FindByPath("Wall").activeSelf);
        Transform[] pages = Values.FindByPath(Wall + "/pageHolder").transform.Cast<Transform>().ToArray();
        Assert.Equal(new[] { "MediaWallImagePage(Clone)", "MediaWallImagePage(Clone)", "MediaWallVideoPage(Clone)" }, pages.Select(p => p.name));
        Assert.True(Until(() => pages[0].Find("ownImage").GetComponent<Image>().sprite != null));
        Assert.Equal("https://drive.google.com/uc?export=download&id=ABC_12-x", pages[2].GetComponent<UnityEngine.Video.VideoPlayer>().url);

        Run("click " + Wall + "/controls/nextButton\nframes 3");
        Assert.Equal(new[] { false, true, false }, pages.Select(p => p.gameObject.activeSelf));
        Assert.True(Until(() => !pages[1].Find("ownImage").GetComponent<Image>().enabled && pages[1].Find("loadingCircle").gameObject.activeSelf));

        Run("remote join Bob\nremote set Bob " + Wall + " Spaces.MediaWall.MediaWallController.ActivePage 2\nframes 3");
        Assert.Equal(new[] { false, false, true }, pages.Select(p => p.gameObject.activeSelf));
        Assert.Equal("https://example.com/a.png", Spaces.MediaWall.MediaWallUtility.ConvertURLToDirectDownloadLink("https://example.com/a.png"));

        // 8.10: mute, hover and distance are local.
        Run("toggle " + Wall + "/controls/muteToggle on\nframes 1");
        Assert.True(pages[2].GetComponent<AudioSource>().mute);
        Find<Spaces.MediaWall.MediaWallController>(Wall).OnPointerEnter(null);
        Run("wait 1");
        Assert.Equal(1f, Find<CanvasGroup>(Wall + "/controls").alpha, 3);
        // The player object follows the rig: walking back out of the wall's radius hides its pages, walking in shows them.
        Run("hold S\nwait 2.5\nrelease S\nframes 2");
        Assert.True(Spaces.MediaWall.MediaWallController.LocalPlayer.transform.position.z < -2);
        Assert.False(Values.FindByPath(Wall + "/pageHolder").activeSelf);
        Run("hold W\nwait 2.5\nrelease W\nframes 2");
        Assert.True(Values.FindByPath(Wall + "/pageHolder").activeSelf);

        // An image page whose download failed shows its image once a retry succeeds.
        var url = typeof(Spaces.MediaWall.ImageController).GetField("url", BindingFlags.NonPublic | BindingFlags.Instance);
        pages[1].GetComponent<Spaces.MediaWall.ImageController>().SetURL((string)url.GetValue(pages[0].GetComponent<Spaces.MediaWall.ImageController>()));
        Run("click " + Wall + "/controls/nextButton\nframes 2\nclick " + Wall + "/controls/nextButton\nframes 2");
        Assert.True(Until(() => pages[1].Find("ownImage").GetComponent<Image>().sprite != null));
        Assert.True(pages[1].Find("ownImage").GetComponent<Image>().enabled);
        // A video page shown again before it is prepared keeps its render texture.
        Texture videoTexture = pages[2].Find("videoScreen").GetComponent<RawImage>().texture;
        pages[2].GetComponent<Spaces.MediaWall.VideoController>().SetupVideo("https://example.com/b.mp4");
        Run("remote set Bob " + Wall + " Spaces.MediaWall.MediaWallController.ActivePage 2\nframes 3");
        Assert.Same(videoTexture, pages[2].Find("videoScreen").GetComponent<RawImage>().texture);
        // The content updated again while its media ids still resolve is built once.
        Run("call " + Wall + " Spaces.MediaWall.MediaWallController.UpdateMediaWallContent\ncall " + Wall + " Spaces.MediaWall.MediaWallController.UpdateMediaWallContent\nwait 3");
        Assert.Equal(3, Values.FindByPath(Wall + "/pageHolder").transform.childCount);
        Assert.Equal(3, Values.FindByPath(Wall + "/controls/pointListHolder").transform.childCount);
    }

    // 8.17: the screenshot sequence blinks its dot, captures the camera and uploads "yyyy-MM-dd_HH-mm.jpg".
    [Fact]
    public void ScreenshotIsUploadedNamedAfterItsTime()
    {
        Run("call ScreenshotController ScreenshotController.TriggerScreenshotSequence\nwait 1");
        Assert.True(Values.FindByPath("ScreenshotController/visuals").activeSelf);
        Run("wait 5");
        Assert.True(Until(() => ServerMedia().Count == 2));
        Assert.Matches(@"^\d{4}-\d\d-\d\d_\d\d-\d\d\.jpg$", (string)ServerMedia().Single(m => (string)m["name"] != "doc.pdf")["name"]);
        Assert.False(Values.FindByPath("ScreenshotController/visuals").activeSelf);
    }

    // 8.15, 8.13, 8.14: a workspace's media wall restores its items from the snapshot (the media id resolved, the link on the
    // link button, the radius); a radius and a link edited in the inspector rows go back to the workspace object (8.16: a
    // link without protocol saved as https); a medium uploaded in the run and picked in the content browser is added and shown.
    [Fact]
    public void WorkspaceMediaWallRestoresAndSavesItsContent()
    {
        const string Id = "0123456789abcdef0123456789abcdef";
        Restart((seed, folder) =>
        {
            PlayerPrefs.SetString(SpacesPlatformClient.PPREF_AUTH_TOKEN, "alice-token");
            PlayerPrefs.SetString(SpacesPlatformClient.PPREF_USER_EMAIL, "alice@example.com");
            ((JArray)seed["media"]).Add(new JObject { ["identifier"] = Id, ["name"] = "w.png", ["owner"] = "alice", ["file"] = "pic.png" });
            System.IO.File.Copy(Path.Combine(folder, "pic.png"), Path.Combine(folder, "up.png"));
            seed["workspaces"][0]["snapshot"] = JObject.Parse(@"{data: [{name: 'MediaWall', id: 21, type: 1, position: {x: 0, y: 1, z: 3},
                isInteractable: true, activationRadius: 7, mediaWallImageIds: ['" + Id + @"'], mediaWallURLs: ['https://example.com/more']}]}");
        });
        Run("wait 3\ncall RoomController RoomController.EnterWorkspace \"ws-team\" null true\nwait 8");
        Assert.Equal(new[] { "Image(Clone)" }, Values.FindByPath("MediaWall/Wall/pageHolder").transform.Cast<Transform>().Select(p => p.name));
        Assert.Equal(server.BaseUrl + "files/media/" + Id + "/w.png", Find<Melritec.Spaces.MediaWall>("MediaWall/Wall").mediaContent.Single().fileURL);
        Assert.Equal("https://example.com/more", Find<UILinkButton>("MediaWall/Wall/controls/linkButton/button").url);

        var manager = Find<MediaWallContentManager>("MediaWall");
        manager.ActivationRadius = 3;
        var rows = manager.MediaItemsDisplay;
        rows[0] = new MediaItemDisplay(rows[0].displayName, " example.org/x\n");
        manager.MediaItemsDisplay = rows;
        Run("wait 2");
        var wo = Find<WorkspaceObject>("MediaWall");
        Assert.Equal(3f, wo.mediaWallActivationRadius);
        Assert.Equal(new[] { "https://example.org/x" }, wo.mediaWallURLs);
        Assert.Equal(3f, Find<Melritec.Spaces.MediaWall>("MediaWall/Wall").activationRadius);

        // 8.14: in edit mode the wall's content browser adds the picked medium.
        Run("call MediaController MediaController.OnFileUpload \"" + Path.Combine(data, "restart", "up.png") + " Up\"");
        Assert.True(Until(() => ServerMedia().Any(m => (string)m["name"] == "up.png")));
        Run("key Y\nframes 2\ncall MediaWall MediaWallContentManager.OpenContentBrowser\nwait 2");
        Run("click RuntimeEditor/Popup/SpacesMediaBrowserRTE/listParent/up.png\nwait 2");
        Assert.Equal(new[] { Id, (string)ServerMedia().Single(m => (string)m["name"] == "up.png")["identifier"] }, wo.mediaWallImageIds);
        Assert.Equal(2, Values.FindByPath("MediaWall/Wall/pageHolder").transform.childCount);

        // a list longer than the networked field keeps the items that fit
        Run(string.Concat(Enumerable.Repeat("call MediaWall MediaWallContentManager.AddMedia \"" + Id + "\"\n", 13)) + "frames 2");
        Assert.Equal(14, wo.GetProperties().mediaWallImageIds.Length);
    }

    /// <summary>One triangle, 2 units wide, as a GLB.</summary>
    const string TriangleGlb =
        "Z2xURgIAAADIAQAAiAEAAEpTT057ImFzc2V0IjogeyJ2ZXJzaW9uIjogIjIuMCJ9LCAic2NlbmVzIjogW3sibm9kZXMiOiBbMF19XSwgInNjZW5lIjogMCwgIm5vZGVzIjogW3sibmFtZSI6ICJUcmkiLCAibWVzaCI6IDB9XSwgIm1lc2hlcyI6IFt7InByaW1pdGl2ZXMiOiBbeyJhdHRyaWJ1dGVzIjogeyJQT1NJVElPTiI6IDB9fV19XSwgImJ1ZmZlcnMiOiBbeyJieXRlTGVuZ3RoIjogMzZ9XSwgImJ1ZmZlclZpZXdzIjogW3siYnVmZmVyIjogMCwgImJ5dGVPZmZzZXQiOiAwLCAiYnl0ZUxlbmd0aCI6IDM2fV0sICJhY2Nlc3NvcnMiOiBbeyJidWZmZXJWaWV3IjogMCwgImNvbXBvbmVudFR5cGUiOiA1MTI2LCAiY291bnQiOiAzLCAidHlwZSI6ICJWRUMzIiwgIm1pbiI6IFswLCAwLCAwXSwgIm1heCI6IFsyLCAyLCAwXX1dfSQAAABCSU4AAAAAAAAAAAAAAAAAAAAAQAAAAAAAAAAAAAAAAAAAAEAAAAAA";

    static string Thumbnail(PlatformServer server, string id) => server.BaseUrl + "files/thumbnails/media/" + id;

    // 8.6: a row shows its medium's thumbnail from the platform in its preview; without one the preview hides and the
    // type's icon beside it shows.
    [Fact]
    public void RowShowsThumbnailElseTypeIcon()
    {
        const string Row = Rows + "/doc.pdf";
        Assert.True(Until(() => Values.FindByPath(Row + "/defaultIcon").activeSelf));
        Assert.False(Values.FindByPath(Row + "/Preview").activeSelf);
        Assert.Equal("PDF", Find<Image>(Row + "/defaultIcon").sprite.name);

        SpacesPlatformClient.instance.SetMediaObjectPreviewImage(null, null, "media-doc", new byte[] { 1 });
        Run("wait 1\ncall " + Centre + "/List MediaListManager.UpdateButtonList\nwait 1");
        Assert.True(Until(() => Find<Image>(Row + "/Preview").sprite?.name == Thumbnail(server, "media-doc")));
        Assert.True(Values.FindByPath(Row + "/Preview").activeSelf);
        Assert.False(Values.FindByPath(Row + "/defaultIcon").activeSelf);
    }

    // 8.2: a file handed over by code ("PATH NAME", the path may hold spaces, the name may be left out) takes the same
    // upload; a model gets a rendered thumbnail, which its row then shows.
    [Fact]
    public void UploadFromCodeMakesAModelThumbnail()
    {
        string path = Path.Combine(Directory.CreateDirectory(Path.Combine(data, "my models")).FullName, "tri.glb");
        System.IO.File.WriteAllBytes(path, Convert.FromBase64String(TriangleGlb));
        Run("call MediaController MediaController.OnFileUpload \"" + path + " Triangle\"");
        Assert.True(Until(() => Exists(Rows + "/tri.glb")));
        string id = (string)ServerMedia().Single(m => (string)m["name"] == "tri.glb")["identifier"];
        Assert.True(Until(() => Find<Image>(Rows + "/tri.glb/Preview").sprite?.name == Thumbnail(server, id)));
        Assert.True(Until(() => !PopupShown));
        System.IO.File.Copy(path, Path.Combine(data, "tri2.glb"));
        Run("call MediaController MediaController.OnFileUpload \"" + Path.Combine(data, "tri2.glb") + "\"");
        Assert.True(Until(() => Exists(Rows + "/tri2.glb")));
        AssertNoErrors();
    }
}
