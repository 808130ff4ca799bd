using UnityEngine;

namespace Spaces.UI
{
    /// <summary>
    /// The help shown to new users on entering a room; it stays until closed.
    /// </summary>
    public class FirstTimeUserHelpUI : MonoBehaviour
    {
        public void Open()
        {
            gameObject.SetActive(true);
        }

        public void Close()
        {
            gameObject.SetActive(false);
        }
    }
}
