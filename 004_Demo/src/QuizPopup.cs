using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The local player's answer window: the question and up to four answer buttons. A pressed
/// answer is passed on and the window closes.
/// </summary>
public class QuizPopup : MonoBehaviour
{
    public static QuizPopup Instance { get; private set; }

    [SerializeField] private GameObject panel;
    [SerializeField] private TMP_Text questionText;
    [Tooltip("The answer buttons, each with a TMP_Text label among its children.")]
    [SerializeField] private Button[] answerButtons;
    [SerializeField] private Color preselectedColor = Color.yellow;

    private Action<int> onAnswer;

    public bool IsPopupActive => panel.activeSelf;

    private void Awake()
    {
        Instance = this;
        for (int i = 0; i < answerButtons.Length; i++)
        {
            int answer = i;
            answerButtons[i].onClick.AddListener(() => Answer(answer));
        }
        panel.SetActive(false);
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Shows the question with count answers (unused answers are null); onAnswer gets the index
    /// of the pressed answer.
    /// </summary>
    public void ShowQuizAnswer(int count, string question, int preselected, Action<int> onAnswer, string answer1, string answer2, string answer3, string answer4)
    {
        this.onAnswer = onAnswer;
        questionText.text = question;
        string[] answers = { answer1, answer2, answer3, answer4 };
        for (int i = 0; i < answerButtons.Length; i++)
        {
            bool used = i < count && i < answers.Length && answers[i] != null;
            answerButtons[i].gameObject.SetActive(used);
            if (!used)
                continue;

            answerButtons[i].GetComponentInChildren<TMP_Text>(true).text = answers[i];
            Image background = answerButtons[i].GetComponent<Image>();
            if (background != null)
            {
                background.color = i == preselected ? preselectedColor : Color.white;
            }
        }
        panel.SetActive(true);
    }

    /// <summary>
    /// Closes the window without an answer, as when the player left the quiz.
    /// </summary>
    public void NoButtonPressedDueToAutoClose()
    {
        onAnswer = null;
        panel.SetActive(false);
    }

    private void Answer(int answer)
    {
        Action<int> callback = onAnswer;
        onAnswer = null;
        panel.SetActive(false);
        callback?.Invoke(answer);
    }
}
