using Pritatec;

namespace Melritec.Spaces
{
    /// <summary>
    /// Focus state of a whiteboard workspace object. When the whiteboard is removed while focused,
    /// WorkspaceController leaves the desktop focus view through focusManager.
    /// </summary>
    public class WhiteboardFocusManager : FocusManager
    {
        // the actual focus value
        public bool isFocusActive;

        protected override void Awake()
        {
            base.Awake();
            if (interactable == null)
                interactable = gameObject.GetComponent<Interactable>();
        }

        public override void ResetFocus()
        {
            isFocusActive = false;
        }
    }
}
