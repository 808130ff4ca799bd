using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Base of the journal entry prefabs (text and image). The buttons of an entry's add/delete
    /// menu call these methods; each closes the open entry menus and hands the entry to the
    /// JournalController.
    /// </summary>
    public class JournalEntry : MonoBehaviour
    {
        public void AddTextFieldBelow()
        {
            JournalMenuInteraction.CloseAllMenus();
            JournalController.Instance.AddTextFieldBelow(this);
        }

        public void AddImageFieldBelow()
        {
            JournalMenuInteraction.CloseAllMenus();
            JournalController.Instance.AddImageFieldBelow(this);
        }

        public void AddScreenshotBelow()
        {
            JournalMenuInteraction.CloseAllMenus();
            JournalController.Instance.AddScreenshotBelow(this);
        }

        public void DeleteEntry()
        {
            JournalMenuInteraction.CloseAllMenus();
            JournalController.Instance.DeleteEntry(this);
        }
    }
}
