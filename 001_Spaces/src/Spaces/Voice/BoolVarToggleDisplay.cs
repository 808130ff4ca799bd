using UnityEngine;
using UnityEngine.UI;

namespace Spaces.Voice
{
    /// <summary>
    /// Shows a flag (a player's global voice chat state) on a toggle without raising its
    /// onValueChanged, so showing a state does not write it back.
    /// </summary>
    public class BoolVarToggleDisplay : MonoBehaviour
    {
        [SerializeField] private Toggle toggle;

        public void UpdateDisplay(bool value)
        {
            toggle.SetIsOnWithoutNotify(value);
        }
    }
}
