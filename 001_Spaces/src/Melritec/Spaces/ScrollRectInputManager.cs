using TMPro;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Sits on a scroll view whose content holds input fields. An input field takes the scroll
    /// events over it, so each one gets an InputFieldScrollPassThrough that hands them on to the
    /// ScrollRect. RefreshInputFields is called again whenever new fields are added.
    /// </summary>
    public class ScrollRectInputManager : MonoBehaviour
    {
        private void Start()
        {
            RefreshInputFields();
        }

        public void RefreshInputFields()
        {
            foreach (TMP_InputField inputField in GetComponentsInChildren<TMP_InputField>(true))
            {
                if (inputField.GetComponent<InputFieldScrollPassThrough>() == null)
                {
                    inputField.gameObject.AddComponent<InputFieldScrollPassThrough>();
                }
            }
        }
    }
}
