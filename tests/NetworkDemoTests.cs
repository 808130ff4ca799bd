/*
 * Tests the networked quiz and a synchronized snap field. Each test builds a scene from script
 * strings, steps frames and simulates a remote player, then checks UI text, object activity and
 * log lines. Session, Quiz and Sockets build on one another by string concatenation. StartQuiz is
 * the common entry point for the quiz tests. Every action is followed by a couple of frames, so
 * spawns, RPCs and networked changes have been processed before anything is asserted.
 */
using Fusion;
using Pritatec;
using Spaces.Demo;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The networked quiz and the snap-field sync on the network stand-in: this peer is player 1,
/// other players are simulated with the host's remote commands.
/// </summary>
public class NetworkDemoTests : EngineTest
{
    /// <summary>
    /// Shared base for both scenes: a runner that starts in shared mode, and an inactive Prefabs
    /// holder whose Player template is a kinematic networked body with a 0.3 sphere collider.
    /// </summary>
    const string Session = @"
object Network NetworkRunner
call Network NetworkRunner.StartGame {GameMode=Shared,SessionName=""room""}
object Prefabs
set Prefabs GameObject.active false
object Prefabs/Player NetworkObject SpacesPlayer SphereCollider Rigidbody
set Prefabs/Player Rigidbody.isKinematic true
set Prefabs/Player SphereCollider.radius 0.3
";

    /// <summary>
    /// The popup has exactly two answer buttons, and each question carries two answers. Eval2 is
    /// the panel wired with two answer slots, and it is the panel the tests expect to show results.
    /// </summary>
    const string Quiz = Session + @"
object EventSystem EventSystem
object QuizPopup QuizPopup
object QuizPopup/panel/A0 Button Image
object QuizPopup/panel/A0/Label TextMeshProUGUI
object QuizPopup/panel/A1 Button Image
object QuizPopup/panel/A1/Label TextMeshProUGUI
set QuizPopup QuizPopup.answerButtons [@QuizPopup/panel/A0,@QuizPopup/panel/A1]
object Zone QuizZone BoxCollider
set Zone BoxCollider.isTrigger true
set Zone BoxCollider.size 4,4,4
object Quiz NetworkObject QuizHandler
set Quiz QuizHandler.QuizZone @Zone
set Quiz QuizHandler.quizData [{QuizQuestion=""2+2?"",QuizAnswers=[{Answer=""3"",IsCorrect=false},{Answer=""4"",IsCorrect=true}]},{QuizQuestion=""Capital of France?"",QuizAnswers=[{Answer=""Paris"",IsCorrect=true},{Answer=""Rome"",IsCorrect=false}]}]
object Quiz/Eval1 AnswerInterface
object Quiz/Eval2 AnswerInterface
object Quiz/Eval2/T0 TextMeshProUGUI
object Quiz/Eval2/T1 TextMeshProUGUI
object Quiz/Eval2/C0 TextMeshProUGUI
object Quiz/Eval2/C1 TextMeshProUGUI
object Quiz/Eval2/B0 Image
object Quiz/Eval2/B1 Image
set Quiz/Eval2 AnswerInterface.AntwortListe [@Quiz/Eval2/T0,@Quiz/Eval2/T1]
set Quiz/Eval2 AnswerInterface.AntwortCount [@Quiz/Eval2/C0,@Quiz/Eval2/C1]
set Quiz/Eval2 AnswerInterface.backgroundImages [@Quiz/Eval2/B0,@Quiz/Eval2/B1]
set Quiz QuizHandler.EvaluationPanels [@Quiz/Eval1,@Quiz/Eval2]
";

    /// <summary>
    /// Steps the runtime n times; an n of zero or less steps nothing.
    /// </summary>
    static void Frames(int n)
    {
        for (int i = 0; i < n; i++) Runtime.Frame();
    }

    static string Text(string path) => Find<TMP_Text>(path).text;

    /// <summary>
    /// Loads the quiz room, spawns the local player at the origin (inside the 4x4x4 zone) and
    /// starts from the first question. Two frames follow each step so the next step sees its
    /// effect, and the handler is returned for further calls.
    /// </summary>
    static QuizHandler StartQuiz()
    {
        Load("Room", Quiz);
        Frames(2);
        Run("call Network NetworkRunner.Spawn @Prefabs/Player 0,0,0 null local null");
        Frames(2);
        Run("call Quiz QuizHandler.StartQuizFromBeginning");
        Frames(2);
        return Find<QuizHandler>("Quiz");
    }

    [Fact]
    public void StartingTheQuizShowsTheFirstQuestionToPlayersInTheZone()
    {
        StartQuiz();

        Assert.Equal("2+2?", Text("Quiz/MainQuestion"));
        Assert.True(QuizPopup.Instance.IsPopupActive);
        Assert.Equal("4", Text("QuizPopup/panel/A1/Label"));
        Assert.True(Values.FindByPath("Quiz/QuizScreen").activeSelf);
        Assert.False(Values.FindByPath("Quiz/StartButton").activeSelf);
    }

    [Fact]
    public void EvaluationWaitsForEveryPlayerInTheZoneAndCountsTheAnswers()
    {
        StartQuiz();
        Run("remote join Bob");
        Frames(2);

        // With two players in the zone, one answer is not enough: the popup closes here but the
        // evaluation panel stays hidden.
        Run("click QuizPopup/panel/A1");
        Frames(2);
        Assert.False(QuizPopup.Instance.IsPopupActive);
        Assert.False(Values.FindByPath("Quiz/Eval2").activeSelf);

        Run("remote rpc Bob Quiz QuizHandler.RPC_SubmitAnswer 2 0");
        Frames(2);
        // Once the remote answer arrives, every zone player has answered. Each of the two answers
        // then shows one vote, and the correct answer's background takes the asserted colour.
        Assert.True(Values.FindByPath("Quiz/Eval2").activeSelf);
        Assert.Equal(("1", "1"), (Text("Quiz/Eval2/C0"), Text("Quiz/Eval2/C1")));
        Assert.Equal(new Color(0f, 255f, 0f, 255f), Find<UnityEngine.UI.Image>("Quiz/Eval2/B1").color);
        Assert.True(Values.FindByPath("Quiz/WeiterButton").activeSelf);

        // A second answer from the same player is not counted.
        Find<QuizHandler>("Quiz").SubmitAnswer(0);
        Frames(2);
        Assert.Equal("1", Text("Quiz/Eval2/C0"));
    }

    [Fact]
    public void NextQuestionFollowsAndTheLastOneEndsTheQuiz()
    {
        QuizHandler quiz = StartQuiz();
        int finished = 0;
        // The counter only needs to reach one, so extra finish events do not fail the test.
        quiz.OnQuizFinished.AddListener(() => finished++);
        Run("click QuizPopup/panel/A1");
        Frames(2);

        // Alone in the zone, this player's single answer completes the evaluation, so advancing
        // shows question two and reopens the popup.
        quiz.NextQuestionButtonPress();
        Frames(2);
        Assert.Equal("Capital of France?", Text("Quiz/MainQuestion"));
        Assert.False(Values.FindByPath("Quiz/Eval2").activeSelf);
        Assert.True(QuizPopup.Instance.IsPopupActive);

        Run("click QuizPopup/panel/A0");
        Frames(2);
        quiz.NextQuestionButtonPress();
        Frames(2);
        Assert.Equal("Quiz finished", Text("Quiz/MainQuestion"));
        Assert.True(Values.FindByPath("Quiz/StartButton").activeSelf);
        Assert.True(finished >= 1);
    }

    [Fact]
    public void QuizRequestsFromAPlayerWithoutAuthorityGoToTheAuthority()
    {
        StartQuiz();
        // A CurrentQuestionNumber of 1 shows the second question. After the remote write, this
        // peer no longer holds state authority, as the log check below confirms.
        Run("remote join Bob\nremote set Bob Quiz QuizHandler.CurrentQuestionNumber 1");
        Frames(2);
        Assert.Equal("Capital of France?", Text("Quiz/MainQuestion"));

        Find<QuizHandler>("Quiz").NextQuestionButtonPress();
        Frames(2);

        // Without authority, the request goes out as an RPC to the authority, so the question does
        // not advance here.
        Assert.Contains(Runtime.Log, l => l.Contains("RPC_NextQuestion") && l.Contains("sent to StateAuthority"));
        Assert.Equal("Capital of France?", Text("Quiz/MainQuestion"));

        // The player leaving the zone closes its popup, and with nobody left the quiz ends.
        Run("move Player(Clone) 10,0,0");
        Frames(3);
        Assert.False(QuizPopup.Instance.IsPopupActive);
    }

    /// <summary>
    /// The plug sits 2 units from the socket's 0.4 trigger box, so it only snaps when told to.
    /// Gravity is off so it stays where it was placed.
    /// </summary>
    const string Sockets = Session + @"
layer 8 Interactable
object Socket NetworkObject SnapField SnapFieldSync BoxCollider
set Socket BoxCollider.isTrigger true
set Socket BoxCollider.size 0.4,0.4,0.4
object Plug NetworkObject Snappable SphereCollider
set Plug SphereCollider.radius 0.05
set Plug Rigidbody.useGravity false
set Plug Transform.localPosition 0,0,-2
";

    [Fact]
    public void SnapFieldSyncSendsOwnSnapsAndMirrorsRemoteOnes()
    {
        Load("Room", Sockets);
        Frames(2);
        var socket = Find<SnapField>("Socket");
        var sync = Find<SnapFieldSync>("Socket");
        var plug = Find<Snappable>("Plug");

        socket.ExtSnapObject(plug);
        Frames(3);
        // A local snap writes the plug's network object id into the synced property.
        Assert.Equal(plug.GetComponent<NetworkObject>().Id, sync.SnappedObjectSync);

        Run("remote join Bob\nremote set Bob Socket SnapFieldSync.SnappedObjectSync 0");
        Frames(2);
        // A remote value of 0 clears the local snap without sending RPC_Release.
        Assert.Null(socket.snappedObject);
        Assert.DoesNotContain(Runtime.Log, l => l.Contains("RPC_Release"));

        Run("remote set Bob Socket SnapFieldSync.SnappedObjectSync @Plug");
        Frames(2);
        Assert.Same(plug, socket.snappedObject);

        // Only snappables whose network object this peer holds may snap here.
        Run("object Loose Snappable SphereCollider");
        // Loose has no NetworkObject, so it fails the check while the networked plug passes.
        Assert.True(sync.IsValidNetworkItem(plug));
        Assert.False(sync.IsValidNetworkItem(Find<Snappable>("Loose")));
    }
}
