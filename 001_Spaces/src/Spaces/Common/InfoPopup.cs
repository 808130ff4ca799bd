/*
 * Shows a message on a panel and hides the panel after the given seconds, with only one hide
 * coroutine pending at a time.
 */
using System.Collections;
using TMPro;
using UnityEngine;

namespace Spaces.Common
{
    /// <summary>
    /// A short message shown to the user for some seconds.
    /// </summary>
    public class InfoPopup : MonoBehaviour
    {
        [SerializeField] private GameObject panel;
        [SerializeField] private TMP_Text messageText;

        private Coroutine hideRoutine;

        public void ShowText(string text, float seconds)
        {
            messageText.text = text;
            panel.SetActive(true);
            // Stopping the pending hide first lets a new message restart the timer, so the earlier
            // timer cannot cut it short.
            if (hideRoutine != null)
            {
                StopCoroutine(hideRoutine);
            }
            hideRoutine = StartCoroutine(HideAfter(seconds));
        }

        private IEnumerator HideAfter(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            panel.SetActive(false);
            hideRoutine = null;
        }
    }
}
