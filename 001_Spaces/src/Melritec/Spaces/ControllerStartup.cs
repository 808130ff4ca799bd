/*
 * Turns on five controller objects one at a time after a short staggered delay, in a fixed order:
 * journal, screenshot, chat, edit mode, media. It waits one frame, then half a second, then a
 * tenth of a second between each of the rest. Media is enabled about 0.8 seconds after Start.
 */
using System.Collections;
using UnityEngine;

namespace Melritec.Spaces
{
    public class ControllerStartup : MonoBehaviour
    {
        [SerializeField] GameObject editModeController;
        [SerializeField] GameObject screenshotController;
        [SerializeField] GameObject journalController;
        [SerializeField] GameObject mediaController;
        [SerializeField] GameObject chatController;

        private void Start()
        {
            StartCoroutine(StartupRoutine());
        }

        IEnumerator StartupRoutine()
        {
            // Waits one frame, so the first activation comes after every object's Start has run in
            // the first frame.
            yield return null;

            journalController.SetActive(true);

            yield return new WaitForSeconds(.5f);

            screenshotController.SetActive(true);

            yield return new WaitForSeconds(.1f);

            chatController.SetActive(true);

            yield return new WaitForSeconds(.1f);

            editModeController.SetActive(true);

            yield return new WaitForSeconds(.1f);

            mediaController.SetActive(true);
        }
    }
}
