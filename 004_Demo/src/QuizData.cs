using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One quiz question with its answers; an optional clip reads the question out.
/// </summary>
[Serializable]
public class QuizData
{
    public string QuizQuestion;
    public AudioClip QuizQuestionAudioClip;
    public List<QuizAnswer> QuizAnswers = new List<QuizAnswer>();
}

[Serializable]
public class QuizAnswer
{
    public string Answer;
    public bool IsCorrect;
}
