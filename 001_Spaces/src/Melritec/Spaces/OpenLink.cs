/*
 * Asks the player to confirm before the url goes to Application.OpenURL: OpenConfirmDialog finds a
 * ConfirmDialog, inactive ones included, and passes OpenUrl as its confirm action.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using Pritatec;

namespace Melritec.Spaces
{
    // Simple scripts for opening a link, can be added to UGUI buttons and VRButtons
    public class OpenLink : MonoBehaviour
    {
        public string confirmText = "Möchten Sie den folgenden Link extern öffnen?\n";
        public string url = "";

        public void OpenConfirmDialog()
        {
            var confirmDialog = FindObjectOfType<ConfirmDialog>(true);
            // The player sees confirmText with the url appended, so the exact link shows before
            // opening.
            confirmDialog.OpenPlayerConfirmDialog(confirmText + url, "Abbrechen", "Öffnen", OpenUrl, null, false);
        }

        public void OpenUrl()
        {
            if(string.IsNullOrEmpty(url))
            {
                Debug.LogError($"No url was assigned to open", this);
                return;
            }
            Application.OpenURL(url);
        }
    }

    public class UILinkButton : OpenLink
    {
        public Image buttonImage;
        public TMP_Text label;
    }
}
