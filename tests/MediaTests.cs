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
    readonly PlatformServer server;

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
        http.DefaultRequestHeaders.Add("Authorization", "Bearer alice-token");
        return (JArray)JObject.Parse(http.GetStringAsync(server.BaseUrl + "media").Result)["media_objects"];
    }

    static bool Exists(string path) => Values.FindByPath(path) != null;

    static bool PopupShown => Values.FindByPath("MediaController/loadingPopup").activeSelf;

    /// <summary>
    /// Runs frames until the condition holds (at most 15 s of real time): the file dialogs answer on the thread pool,
    /// so their continuations arrive in real time, not game time.
    /// </summary>
    static bool Until(Func<bool> condition)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!condition() && clock.Elapsed.TotalSeconds < 15) Run("frames 5");
        return condition();
    }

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
        // filterChanged is wired to the list's UpdateButtonList in the inspector.
        Run("call " + Centre + "/List MediaListManager.UpdateButtonList\nwait 1");
        Assert.False(Exists(Rows + "/doc.pdf"));
        Run("toggle " + Centre + "/Filter/filterPanel/pdf on\ncall " + Centre + "/List MediaListManager.UpdateButtonList\nwait 1");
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
        Assert.True(Until(() => Find<TMP_Text>("Canvas/InfoPopup/messageText").text.Contains("(5 MB)")));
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
}
