using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// The desktop focus view, in which the player works on one focused object (a whiteboard, a
    /// shared screen). DisableFocus leaves it: every focus manager in the scene drops its focus.
    /// </summary>
    public class DesktopFocusManager : MonoBehaviour
    {
        public void DisableFocus()
        {
            foreach (FocusManager focus in FindObjectsOfType<FocusManager>(true))
            {
                focus.ResetFocus();
            }
        }
    }
}
