using UnityEngine;

/// <summary>
/// Marks where a room's quiz stands and holds its questions.
/// </summary>
public class QuizHolder : MonoBehaviour
{
    public QuizData[] quizData;
}
