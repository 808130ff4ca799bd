/*
 * Tests the story evaluation: StoryEvent assets logged through StoryEventLogger, rules that grade
 * Achievement assets, and UI showing the log, the grades, a state toggle and a stopwatch. Each
 * test starts from one shared scene script with a door state set by open and close events, enter,
 * helmet and wire events, four rules, and three achievements of which Untouched has no rule. Tests
 * log events by script, grade either by opening a results menu or by calling Evaluate, and check
 * the states, messages and display widgets. Loading StartScene resets the run; loading any other
 * scene keeps it.
 */
using System.Collections.Generic;
using StoryEvaluationSystem;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using State = StoryEvaluationSystem.Achievement.AchievementState;

public class StoryEvaluationTests : EngineTest
{
    // A run: the door must be open before entering (a SHOULD and a MUST on the door state), a
    // helmet must be worn, the wire must never be touched.
    const string Story = @"
asset DoorOpen StoryState
asset OpenDoor StoryEvent
set OpenDoor affectsState @DoorOpen
set OpenDoor valueAfter true
asset CloseDoor StoryEvent
set CloseDoor affectsState @DoorOpen
set CloseDoor valueAfter false
asset EnterRoom StoryEvent
asset WearHelmet StoryEvent
asset TouchWire StoryEvent
asset Safety Achievement
asset Procedure Achievement
asset Untouched Achievement
asset HelmetRule EvaluationRule_A_has_happened
set HelmetRule ruleType MUST
set HelmetRule messageWhenFailed ""Wear a helmet""
set HelmetRule achievement @Safety
set HelmetRule eventType_A @WearHelmet
asset WireRule EvaluationRule_A_has_happened
set WireRule ruleType MUSTNOT
set WireRule messageWhenFailed ""Never touch the wire""
set WireRule achievement @Safety
set WireRule eventType_A @TouchWire
asset DoorRule EvaluationRule_A_before_B
set DoorRule ruleType SHOULD
set DoorRule messageWhenFailed ""Open the door first""
set DoorRule achievement @Procedure
set DoorRule eventType_A @OpenDoor
set DoorRule eventType_B @EnterRoom
asset DoorStateRule EvaluationRule_State_Check
set DoorStateRule ruleType MUST
set DoorStateRule messageWhenFailed ""The door was shut""
set DoorStateRule achievement @Procedure
set DoorStateRule eventType_A @EnterRoom
set DoorStateRule conditions [{state=@DoorOpen,mustBeTrue=true}]
object Logger StoryEventLogger
set Logger StoryEventLogger.rules [@HelmetRule,@WireRule,@DoorRule,@DoorStateRule]
set Logger StoryEventLogger.statesToReset [@DoorOpen]
set Logger StoryEventLogger.achievements [@Safety,@Procedure,@Untouched]
object Stopwatch Stopwatch StopwatchStarter
object Canvas/Log ShowEventLog
object Canvas/SafetyDisplay AchievementDisplay
set Canvas/SafetyDisplay AchievementDisplay.achievement @Safety
object Canvas/ProcedureDisplay VRAchievementDisplay
set Canvas/ProcedureDisplay VRAchievementDisplay.achievement @Procedure
object Canvas/DoorToggle ShowStateAsUIToggle
set Canvas/DoorToggle ShowStateAsUIToggle.state @DoorOpen
";

    public StoryEvaluationTests()
    {
        // xUnit builds a new instance for each test, so every test starts from this scene after
        // one frame.
        Load("Story", Story);
        Runtime.Frame();
    }

    static StoryEventLogger Logger => StoryEventLogger.instance;

    static void LogEvents(params string[] events)
    {
        // Each name is an event asset whose LogEvent method is called through the script runner.
        foreach (string e in events) Run("call " + e + " StoryEvent.LogEvent");
    }

    static void OpenResultsMenu()
    {
        // Creating the results controller and running one frame is what grades the run in these
        // tests.
        Run("object Results AchievementMenuController");
        Runtime.Frame();
    }

    [Fact]
    public void LoggingAnEventAddsAnEntryAndRaisesOnNewEvent()
    {
        int raised = 0;
        Logger.OnNewEvent += () => raised++;

        LogEvents("OpenDoor");

        // The entry holds the logged event asset and the time it was logged.
        LogEntry entry = Assert.Single(Logger.eventLog);
        Assert.Same(Asset<StoryEvent>("OpenDoor"), entry.eventType);
        Assert.Equal(Time.time, entry.timestamp);
        Assert.Equal(1, raised);
        AssertNoErrors();
    }

    [Fact]
    public void EventLogShowsOneEventNamePerLine()
    {
        LogEvents("OpenDoor", "EnterRoom");

        // Each logged event adds its name followed by a newline.
        Assert.Equal("OpenDoor\nEnterRoom\n", Find<Text>("Canvas/Log").text);
    }

    [Fact]
    public void ResultsMenuGradesTheRun()
    {
        // Helmet worn, wire untouched, and door opened before entering and open at entry: Safety
        // and Procedure are green. Untouched has no rule and ends red.
        LogEvents("OpenDoor", "WearHelmet", "EnterRoom");

        OpenResultsMenu();

        Assert.Equal(State.GREEN, Asset<Achievement>("Safety").state);
        Assert.Equal(State.GREEN, Asset<Achievement>("Procedure").state);
        Assert.Equal(State.RED, Asset<Achievement>("Untouched").state);
        AssertNoErrors();
    }

    [Fact]
    public void DisplaysShowIconLabelAndMessageOfTheGrade()
    {
        var display = Find<AchievementDisplay>("Canvas/SafetyDisplay");
        var vrDisplay = Find<VRAchievementDisplay>("Canvas/ProcedureDisplay");
        Assert.Same(display.iconBlank, Find<Image>("Canvas/SafetyDisplay").sprite);

        // Entering with the door shut fails the MUST state check, so Procedure is red with that
        // rule's message; touching the wire makes Safety red.
        LogEvents("EnterRoom", "TouchWire");
        OpenResultsMenu();

        Assert.Same(display.iconRed, Find<Image>("Canvas/SafetyDisplay").sprite);
        Assert.Equal("Safety", display.label.text);
        Assert.Same(vrDisplay.iconRed, vrDisplay.image.sprite);
        Assert.Equal("Procedure", vrDisplay.label.text);
        Assert.Equal("The door was shut", vrDisplay.description.text);
    }

    [Fact]
    public void LoadingTheStartSceneResetsTheRun()
    {
        LogEvents("OpenDoor", "EnterRoom");
        Asset<StoryState>("DoorOpen").Value = true;
        OpenResultsMenu();

        // StartScene loaded additively clears the log, the listed states, the grades, the log text
        // and the display icons within one frame.
        Load("StartScene", "object Menu", additive: true);
        Runtime.Frame();

        Assert.Empty(Logger.eventLog);
        Assert.False(Asset<StoryState>("DoorOpen").Value);
        Assert.Equal(State.UNDEFINED, Asset<Achievement>("Procedure").state);
        Assert.Equal("", Find<Text>("Canvas/Log").text);
        Assert.Same(Find<VRAchievementDisplay>("Canvas/ProcedureDisplay").iconBlank, Find<VRAchievementDisplay>("Canvas/ProcedureDisplay").image.sprite);
    }

    [Fact]
    public void OtherScenesDoNotResetTheRun()
    {
        LogEvents("OpenDoor");

        Load("Corridor", "object Door", additive: true);

        Assert.Single(Logger.eventLog);
    }

    [Fact]
    public void ToggleMirrorsTheStoryStateAndIgnoresClicks()
    {
        var toggle = Find<Toggle>("Canvas/DoorToggle");
        Asset<StoryState>("DoorOpen").Value = true;
        Runtime.Frame();
        Assert.True(toggle.isOn);

        // A click flips the toggle, but the next frame sets it back to the state's value.
        Run("click Canvas/DoorToggle");
        Assert.False(toggle.isOn);
        Runtime.Frame();

        Assert.True(toggle.isOn);
    }

    [Fact]
    public void StopwatchShowsTheRunTimeOnceInMinutesAndSeconds()
    {
        // 125.7 seconds is two minutes and 5.7 seconds, shown as 2min 5sec with the fraction
        // dropped; the text is written once and stays the same a minute later.
        Runtime.Wait(125.7f);

        Run("object Results StopwatchDisplay");
        Runtime.Frame();
        var text = Find<TextMeshProUGUI>("Results");
        Assert.Equal("2min 5sec", text.text);

        Runtime.Wait(60f);
        Assert.Equal("2min 5sec", text.text);
    }

    [Theory]
    [InlineData(EvaluationRule.RuleType.MUST, true, State.GREEN)]
    [InlineData(EvaluationRule.RuleType.MUST, false, State.RED)]
    [InlineData(EvaluationRule.RuleType.SHOULD, true, State.GREEN)]
    [InlineData(EvaluationRule.RuleType.SHOULD, false, State.YELLOW)]
    [InlineData(EvaluationRule.RuleType.MUSTNOT, true, State.RED)]
    [InlineData(EvaluationRule.RuleType.MUSTNOT, false, State.GREEN)]
    [InlineData(EvaluationRule.RuleType.SHOULDNOT, true, State.YELLOW)]
    [InlineData(EvaluationRule.RuleType.SHOULDNOT, false, State.GREEN)]
    public void RuleTypeAndOutcomeGiveTheGrade(EvaluationRule.RuleType type, bool happened, State expected)
    {
        var rule = Asset<EvaluationRule_A_has_happened>("HelmetRule");
        rule.ruleType = type;
        // Only this rule is evaluated, so Safety's grade comes from it alone.
        Logger.rules = new EvaluationRule[] { rule };
        if (happened) LogEvents("WearHelmet");

        Logger.Evaluate();

        Assert.Equal(expected, Asset<Achievement>("Safety").state);
    }

    [Fact]
    public void WorstGradeWinsAndKeepsItsMessage()
    {
        var safety = Asset<Achievement>("Safety");
        var helmet = Asset<EvaluationRule_A_has_happened>("HelmetRule");
        var wire = Asset<EvaluationRule_A_has_happened>("WireRule");
        // The touched wire under SHOULDNOT gives yellow and the missing helmet gives red, so red
        // and the helmet message win. Once the helmet is worn, only the yellow wire result and its
        // message remain.
        wire.ruleType = EvaluationRule.RuleType.SHOULDNOT;
        LogEvents("TouchWire");

        Logger.rules = new EvaluationRule[] { helmet, wire };
        Logger.Evaluate();
        Assert.Equal(State.RED, safety.state);
        Assert.Equal("Wear a helmet", safety.GetAchievementMessage);

        LogEvents("WearHelmet");
        Logger.rules = new EvaluationRule[] { wire, helmet };
        Logger.Evaluate();
        Assert.Equal(State.YELLOW, safety.state);
        Assert.Equal("Never touch the wire", safety.GetAchievementMessage);
    }

    [Fact]
    public void UntouchedAchievementsTakeTheirFallbackGrade()
    {
        var procedure = Asset<Achievement>("Procedure");
        // While the state is undefined, StateAsString gives the fallback's name.
        Run("set @Procedure evaluationStateWhenUndefined YELLOW");
        Assert.Equal("YELLOW", procedure.StateAsString());

        // With no events, neither Procedure rule applies, so it takes the YELLOW fallback and a
        // log line notes the inapplicable rule. Safety is red because the helmet is missing.
        Logger.Evaluate();

        Assert.Equal(State.YELLOW, procedure.state);
        Assert.Equal(State.RED, Asset<Achievement>("Safety").state);
        Assert.Contains("[Log] Rule DoorRule is not applicable.", Runtime.Log);
        // With the fallback back at UNDEFINED and the state undefined, StateAsString returns null.
        Run("set @Procedure evaluationStateWhenUndefined UNDEFINED");
        procedure.state = State.UNDEFINED;
        Assert.Null(procedure.StateAsString());
    }

    /// <summary>
    /// Builds a log of bare entries without timestamps, for calling CheckCompliance directly.
    /// </summary>
    static List<LogEntry> Entries(params string[] events)
    {
        var log = new List<LogEntry>();
        foreach (string e in events) log.Add(new LogEntry { eventType = Asset<StoryEvent>(e) });
        return log;
    }

    [Fact]
    public void OrderRulesJudgeOnlyWhenTheyApply()
    {
        var aBeforeB = Asset<EvaluationRule_A_before_B>("DoorRule");
        // A before B is null when B never happens. It is false here because the first EnterRoom
        // comes before any OpenDoor.
        Assert.True(aBeforeB.CheckCompliance(Entries("OpenDoor", "EnterRoom")));
        Assert.False(aBeforeB.CheckCompliance(Entries("EnterRoom", "OpenDoor", "EnterRoom")));
        Assert.Null(aBeforeB.CheckCompliance(Entries("OpenDoor")));

        // B after A is null when A never happens, and false when no B follows the A.
        Run("asset CloseAfterOpen EvaluationRule_B_after_A\nset CloseAfterOpen eventType_A @OpenDoor\nset CloseAfterOpen eventType_B @CloseDoor");
        var bAfterA = Asset<EvaluationRule_B_after_A>("CloseAfterOpen");
        Assert.True(bAfterA.CheckCompliance(Entries("OpenDoor", "EnterRoom", "CloseDoor")));
        Assert.False(bAfterA.CheckCompliance(Entries("CloseDoor", "OpenDoor")));
        Assert.Null(bAfterA.CheckCompliance(Entries("CloseDoor")));

        // A has happened on an empty log is false, not null.
        Assert.False(Asset<EvaluationRule_A_has_happened>("HelmetRule").CheckCompliance(Entries()));
    }

    [Fact]
    public void StateCheckSeesTheStateAtEachOccurrence()
    {
        // The state is checked at each EnterRoom: open at the first and shut at the second fails
        // the whole log. After Reset, with no EnterRoom logged, the rule does not apply.
        var rule = Asset<EvaluationRule_State_Check>("DoorStateRule");
        LogEvents("OpenDoor", "EnterRoom");
        Assert.True(rule.CheckCompliance(Logger.eventLog));

        LogEvents("CloseDoor", "EnterRoom");
        Assert.False(rule.CheckCompliance(Logger.eventLog));

        Logger.Reset();
        LogEvents("OpenDoor");
        Assert.Null(rule.CheckCompliance(Logger.eventLog));
    }
}
