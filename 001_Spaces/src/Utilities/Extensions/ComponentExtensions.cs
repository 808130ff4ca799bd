using UnityEngine;

namespace Utilities.Extensions
{
    public static class ComponentExtensions
    {
        /// <summary>
        /// Shows or hides the component's GameObject.
        /// </summary>
        public static void SetActive(this Component component, bool active)
        {
            component.gameObject.SetActive(active);
        }
    }
}
