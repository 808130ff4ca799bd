/*
 * Runs a multiple-choice quiz that all peers in a Fusion session share. The state authority owns
 * three networked values: the current question index (-1 once EndQuiz has run), whether the
 * evaluation is showing, and a map from player id to chosen answer index. Other peers change these
 * values only through the RPC methods. Every change fires a static watcher, and each watcher leads
 * into UpdateQuiz, which every peer runs locally to rebuild its own screen, popup and evaluation
 * panel. QuizZone enter and exit events and the global player-left event also call UpdateQuiz, so
 * the "everyone has answered" check runs again whenever the participant count changes.
 */
using Fusion;
using Melritec.Spaces;
using Pritatec;
using Spaces.Common;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting;
using UnityEngine.UI;

public class QuizHandler : NetworkBehaviour
{
    /// <summary>
    /// Adds an AudioSource at runtime when none is set and turns off playOnAwake, so the source
    /// only sounds when a question clip is played as a one-shot.
    /// </summary>
    public void Start()
    {
        Debug.Log($"QuizHander ({this.name}) Start");

        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
        }
        audioSource.playOnAwake = false;
    }

    public override void Spawned()
    {
        // A peer that did not spawn the quiz takes the questions from the QuizHolder it stands on.
        foreach (var holder in FindObjectsOfType<QuizHolder>())
        {
            // Positions must match exactly, and the copy only happens while this handler still has
            // no questions. The first matching holder with a non-empty array therefore wins, and
            // later matches are skipped.
            if (holder.transform.position == transform.position && (quizData == null || quizData.Length == 0))
            {
                quizData = holder.quizData;
            }
        }
    }


    /// <summary>
    /// Indexed by CurrentQuestionNumber. The QuizAnswers count of each entry selects the evaluation
    /// panel and sets how many popup slots are filled.
    /// </summary>
    public QuizData[] quizData;

    [SerializeField]
    private TextMeshProUGUI MainQuestion;

    [SerializeField]
    private List<GameObject> EvaluationPanels;
    [SerializeField]
    private GameObject WeiterButton;
    [SerializeField]
    private GameObject StartButton;
    [SerializeField]
    private GameObject QuizScreen;

    private AudioSource audioSource;

    public UnityEvent OnQuizFinished;
    /// <summary>
    /// UpdateQuiz runs many times while the quiz is finished, so this flag makes OnQuizFinished
    /// fire once per finish. It is cleared as soon as a question is active again.
    /// </summary>
    private bool quizFinishedInvoked;

    public QuizZone QuizZone;


    /// <summary>
    /// A 0-based index into quizData. EndQuiz sets it to -1, which every peer reads as finished or
    /// not active.
    /// </summary>
    [Networked(OnChanged = nameof(OnCurrentQuestionNumberChanged))]
    [SerializeField]
    private int CurrentQuestionNumber { get; set; }

    [Networked(OnChanged = nameof(OnShowEvaluationChanged))]
    [SerializeField]
    private NetworkBool ShowEvaluation { get; set; }

    /// <summary>
    /// Maps a player id (0 in offline mode) to an answer index within the current question's
    /// QuizAnswers. SubmitAnswer allows at most one entry per player.
    /// </summary>
    [Networked(OnChanged = nameof(OnPlayerAnswersChanged)), Capacity(97)]
    private NetworkDictionary<int, int> PlayerAnswers => default;

    public void OnEnable()
    {
        // QuizZone must be assigned before the component is enabled. OnDisable removes exactly
        // these handlers, so the two methods must stay symmetric.
        GlobalEvents.OnAnyPlayerLeft += UpdateQuiz;
        QuizZone.OnPlayerEnter += UpdateQuiz;
        QuizZone.OnPlayerExit += OnPlayerLeftQuizZone;
    }

    public void OnDisable()
    {
        GlobalEvents.OnAnyPlayerLeft -= UpdateQuiz;
        QuizZone.OnPlayerEnter -= UpdateQuiz;
        QuizZone.OnPlayerExit -= OnPlayerLeftQuizZone;
    }

    public void OnPlayerLeftQuizZone()
    {
        // While a question is active, a player leaving the zone has any open popup auto-closed.
        // UpdateQuiz then runs again, because the lower player count may now equal the answers
        // already given.
        if (CurrentQuestionNumber >= 0)
        {
            Debug.Log("Closing All QuizWindows!");

            if (QuizPopup.Instance.IsPopupActive)
            {
                QuizPopup.Instance.NoButtonPressedDueToAutoClose();
            }
        }
        UpdateQuiz();
    }


    //"watcher" functions are called "OnXXXChanged", where XXX corresponds to the name of the property with the Networked keyword.
    //https://doc.photonengine.com/fusion/current/manual/non-networked-properties-reps-watchers

    [Preserve] //This method is required for the IL2CPP build of the app to function properly. Removing it might introduce bugs!
    public static void OnCurrentQuestionNumberChanged(Changed<QuizHandler> changed)
    {
        Debug.Log($"Current Question Number changed to " + changed.Behaviour.CurrentQuestionNumber, changed.Behaviour);

        // Any question change puts the quiz back into question mode before the UI is rebuilt.
        changed.Behaviour.ShowEvaluation = false;
        changed.Behaviour.UpdateQuiz();
    }

    [Preserve] //This method is required for the IL2CPP build of the app to function properly. Removing it might introduce bugs!
    public static void OnPlayerAnswersChanged(Changed<QuizHandler> changed)
    {
        Debug.Log("PlayerAnswers changed", changed.Behaviour);

        changed.Behaviour.OnPlayerAnswerAdded();
    }

    [Preserve] //This method is required for the IL2CPP build of the app to function properly. Removing it might introduce bugs!
    public static void OnShowEvaluationChanged(Changed<QuizHandler> changed)
    {
        Debug.Log("ShowEvaluation changed", changed.Behaviour);
        changed.Behaviour.UpdateQuiz();
    }

    public void UpdateQuiz()
    {
        // Answers are never removed when players leave. With 3 players and 2 answers, the zone
        // dropping to 2 players gives 2 >= 2 and turns the evaluation on. Setting ShowEvaluation
        // fires its watcher, which runs UpdateQuiz again.
        if (ShowEvaluation == false) // Switch to evaluation mode when all players have answered  
        {
            if (PlayerAnswers.Count >= QuizZone.PlayerCount())
            {
                Debug.Log($"QuizHandler ({this.name}): All players have answered, showing evaluation.");

                ShowEvaluation = true;
            }
        }

        if (CurrentQuestionNumber < 0) //Quiz finished (CurrentQuestionNumber is set to -1)
        {
            Debug.Log($"QuizHandler ({this.name}): Quiz is finished / not active.");

            MainQuestion.text = "Quiz finished";
            CloseEvaluationPanel();
            StartButton.SetActive(true);

            if (OnQuizFinished != null && !quizFinishedInvoked)
            {
                quizFinishedInvoked = true;
                OnQuizFinished.Invoke();
            }

            return;
        }
        else
        {
            quizFinishedInvoked = false;
            // With nobody left in the zone, EndQuiz sets the index to -1. Its watcher then reaches
            // the finished branch above.
            if (QuizZone.PlayerCount() == 0)
            {
                //maybe mulitpleplayers are leaving at the same time, and the end session button was removed before the quiz is finished
                Debug.Log($"QuizHandler ({this.name}): No players anymore, end quiz.");
                EndQuiz();
                return;
            }

            if (ShowEvaluation)
            {
                Debug.Log($"QuizHandler ({this.name}): Show Evaluation"); 
                OpenEvaluationPanel();
                // dont show or stop the quiz popup, because players still needs to know what there answer was exactly
            }
            else
            {
                Debug.Log($"QuizHandler ({this.name}): Show Quiz Question number {CurrentQuestionNumber}");

                CloseEvaluationPanel();

                // CurrentQuestionNumber must lie within quizData here. Every peer sees the
                // question text on the quiz screen.
                MainQuestion.text = quizData[CurrentQuestionNumber].QuizQuestion;

                ShowQuizScreen();

                // Only a local player inside the zone who has not answered yet gets the answer
                // popup.
                if (QuizZone.IamInside())
                {
                    //wenn der spieler, der beitrit schon geantwortet hat, muss er die popupfrage nicht mehr sehen
                    if (PlayerHasAnswered(ClientID()))
                    {
                        Debug.Log($"QuizHandler ({this.name}): Player is participating but has answered already.");
                    }
                    else
                    {
                        Debug.Log($"QuizHandler ({this.name}): Player is participating, showing quiz popup.");
                        ShowQuizPopup();
                    }
                }
                else
                {
                    Debug.Log($"QuizHandler ({this.name}): Player is not participating, not showing quiz popup.");
                }
            }
        }
    }

    private void ShowQuizPopup()
    {
        if (!QuizPopup.Instance.IsPopupActive) // wenn schon ein Popup offen ist (vorheriger Quiz), dann Popup nicht neu anzeigen
        {
            int i = CurrentQuestionNumber;

            Debug.Log($"Showing popup for quiz question {quizData[i].QuizQuestion}");

            int nmbAnswers = quizData[i].QuizAnswers.Count;
            // The popup gets the answer count, the question text, -1, SubmitAnswer as the callback
            // and four answer strings. For a two-answer question, slots 2 and 3 receive null.
            QuizPopup.Instance.ShowQuizAnswer(
                nmbAnswers,
                quizData[i].QuizQuestion,
                -1,
                SubmitAnswer,
                PassStringOrNullstring(i, 0),
                PassStringOrNullstring(i, 1),
                PassStringOrNullstring(i, 2),
                PassStringOrNullstring(i, 3)
                );

            if (quizData[i].QuizQuestionAudioClip != null)
            {
                audioSource.PlayOneShot(quizData[i].QuizQuestionAudioClip);
            }
        }
    }

    public void OnPlayerAnswerAdded() //Watcher function called when NetworkDictionary PlayerAnswers has changed
    {
        Debug.Log($"QuizHandler ({this.name}): New answer received. All answers: ");
        foreach (KeyValuePair<int, int> answer in PlayerAnswers)
        {
            Debug.Log("PlayerId:" + answer.Key + " Value:" + answer.Value);
        }
        UpdateQuiz(); //Update the quiz panel to reflect the new answer
    }

    private int ClientID()
    {
        // Offline, every submission uses key 0, so only the first answer is kept.
        if (SpacesConfig.OfflineMode == true)
        {
            return 0;
        }
        return Runner.LocalPlayer.PlayerId;
    }



    /// <summary>
    /// Submit an answer to the current question.
    /// </summary>
    /// <param name="answer">Id of the answer.Player automatically associated with answer.</param>
    public void SubmitAnswer(int answerId)
    {
        // The check reads the replicated PlayerAnswers map, so a second tap sends no further RPC
        // once the first answer has arrived.
        if (PlayerHasAnswered(ClientID())) return; // Do not do anything if player has submitted an answer already.

        RPC_SubmitAnswer(ClientID(), answerId);
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void RPC_SubmitAnswer(int playerId, int answerId)
    {
        // Runs only on the state authority. The change then replicates and fires
        // OnPlayerAnswersChanged on every peer.
        PlayerAnswers.Add(playerId, answerId);
    }

    /// <summary>
    /// Count the number of the specified answer
    /// </summary>
    /// <param name="answerId">Id of the answer to be counted</param>
    public int CountAnswers(int answerId)
    {
        // Counts entries whose value equals answerId by a linear scan. For example, {1:0, 2:2,
        // 3:0} gives CountAnswers(0) = 2.
        int count = 0;
        foreach (KeyValuePair<int, int> answer in PlayerAnswers)
        {
            if (answer.Value == answerId) count++;
        }
        return count;
    }

    /// <summary>
    /// Close the evaluation panel and reset the quiz
    /// </summary>
    public void CloseEvaluationPanel()
    {
        // Hiding WeiterButton here means the next-question button only appears while an evaluation
        // is open.
        WeiterButton.SetActive(false);

        foreach (var panel in EvaluationPanels)
        {
            panel.SetActive(false);
        }
    }

    public void OpenEvaluationPanel()
    {
        Debug.Log("OpenEvaluationPanel for question: " + CurrentQuestionNumber);

        if (CurrentQuestionNumber == -1) return;

        WeiterButton.SetActive(true);
        
        int answerCount = quizData[CurrentQuestionNumber].QuizAnswers.Count;

        // The panel is chosen by answer count: 3 answers select EvaluationPanels[2]. The list must
        // hold one panel per answer count, in order, each with an AnswerInterface.
        EvaluationPanels[answerCount-1].SetActive(true); // update array element if quiz is changed to allow 5 or more answers

        AnswerInterface answerInterface = EvaluationPanels[answerCount-1].GetComponent<AnswerInterface>();

        Color incorrectColor = new (255f, 0f, 0f, 1f);
        Color correctColor = new (0f, 255f, 0f, 255f);

        // Each row gets its answer text, the number of players who chose it, and a background
        // color that marks it as correct or incorrect.
        for (int i = 0; i < answerCount; i++)
        {
            answerInterface.AntwortListe[i].text = quizData[CurrentQuestionNumber].QuizAnswers[i].Answer;
            answerInterface.AntwortCount[i].text = "" + CountAnswers(i);

            if (quizData[CurrentQuestionNumber].QuizAnswers[i].IsCorrect)
            {
                answerInterface.backgroundImages[i].color = correctColor;
            }
            else
            {
                answerInterface.backgroundImages[i].color = incorrectColor;
            }
        }
    }


    public void NextQuestionButtonPress()
    {
        RPC_NextQuestion();
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void RPC_NextQuestion()
    {
        // With 5 questions at index 4, 4 + 1 > 4 ends the quiz. Otherwise the answers are cleared
        // before the increment, so the watcher's UpdateQuiz does not count the previous question's
        // answers.
        if (CurrentQuestionNumber + 1 > quizData.Length - 1) //Last Question
        {
            EndQuiz();
        }
        else
        {
            ClearPlayerAnswers();

            CurrentQuestionNumber += 1;
        }
    }

    public void EndQuiz()
    {
        // Also called locally from UpdateQuiz when the zone is empty, not only from
        // RPC_NextQuestion on the authority.
        Debug.Log($"QuizHandler ({this.name}): Ending quiz ...");

        ClearPlayerAnswers();

        CurrentQuestionNumber = -1;
    }

    public void StartQuizFromBeginning()
    {
        RPC_RestartQuiz();
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void RPC_RestartQuiz()
    {
        Debug.Log($"QuizHandler ({this.name}): RestartQuiz");

        ShowEvaluation = false;

        ClearPlayerAnswers();

        // Writing 0 when the value is already 0 would not count as a change, so no watcher would
        // fire. UpdateQuiz is therefore called directly in that case.
        if (CurrentQuestionNumber == 0) { UpdateQuiz(); }
        else { CurrentQuestionNumber = 0; }
    }

    private void ClearPlayerAnswers()
    {
        PlayerAnswers.Clear();
    }

    /// <summary>
    /// Returns the answer text at arrayPosition for the given question, or null when that lookup
    /// throws. This lets the popup always receive four slots.
    /// </summary>
    public string PassStringOrNullstring(int currentQuestionNumber, int arrayPosition)
    {
        string tempString;
        try //if an question dont have enough answers, this should prevent an index out of range exeception
        {
            tempString = quizData[currentQuestionNumber].QuizAnswers[arrayPosition].Answer;
        }
        catch
        {
            tempString = null;
        }

        return tempString;
    }

    public bool PlayerHasAnswered(int playerId)
    {
        // True once the authority has stored an answer for this player id for the current
        // question.
        return PlayerAnswers.ContainsKey(playerId);
    }

    private void ShowQuizScreen()
    {
        // Shows the quiz screen and hides the start button. UpdateQuiz turns the start button back
        // on when the quiz finishes.
        QuizScreen?.SetActive(true);
        StartButton?.SetActive(false);


    }



}
