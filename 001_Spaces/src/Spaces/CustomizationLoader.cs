/*
 * Singleton holding a CustomizationSetting that initializes before scripts with the default
 * execution order.
 */
using UnityEngine;

namespace Spaces
{
    [DefaultExecutionOrder(-1)]
    public class CustomizationLoader : Singleton<CustomizationLoader>
    {
        public CustomizationSetting customizationSetting;
    }
}
