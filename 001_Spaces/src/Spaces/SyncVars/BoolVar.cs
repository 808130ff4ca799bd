using System;
using UnityEngine;

namespace Spaces.SyncVars
{
    /// <summary>
    /// A flag shared by the parts that read and write it (the local mute); listeners hear real
    /// changes only.
    /// </summary>
    [CreateAssetMenu(menuName = "Spaces/Bool Var")]
    public class BoolVar : ScriptableObject
    {
        [SerializeField]
        private bool value;

        public bool Value => value;

        public event Action<bool> onValueChanged;

        public void ChangeValue(bool newValue)
        {
            if (value == newValue)
                return;

            value = newValue;
            onValueChanged?.Invoke(newValue);
        }
    }
}
