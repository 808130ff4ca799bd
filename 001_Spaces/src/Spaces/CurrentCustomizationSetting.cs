/*
 * Editor-created asset holding one reference to a CustomizationSetting asset, chosen in the
 * inspector as the active one.
 */
using UnityEngine;

namespace Spaces
{
    [CreateAssetMenu(fileName = "CurrentCustomizationSetting", menuName = "Spaces/CurrentCustomizationSetting",
        order = 1)]
    public class CurrentCustomizationSetting : ScriptableObject
    {
        [Tooltip("Select which CustomizationSetting should be currently active")]
        public CustomizationSetting currentCustomizationSetting;
    }
}
