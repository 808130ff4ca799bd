using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The evaluation panel of a quiz question: per answer its text, how many chose it and a
/// background coloured by correctness.
/// </summary>
public class AnswerInterface : MonoBehaviour
{
    public TMP_Text[] AntwortListe;
    public TMP_Text[] AntwortCount;
    public Image[] backgroundImages;
}
