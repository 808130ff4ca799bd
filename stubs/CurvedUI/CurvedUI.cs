// Stand-in for CurvedUI (namespace CurvedUI): the settings and raycasters the files add; canvases are not bent since nothing is drawn.
using UnityEngine;

namespace CurvedUI
{
    /// <summary>Bends the canvas by Angle degrees; here it holds the angle.</summary>
    public class CurvedUISettings : MonoBehaviour
    {
        [SerializeField] int angle = 90;

        public int Angle
        {
            get => angle;
            set => angle = value;
        }

        /// <summary>CurvedUI adds its vertex effect to every graphic below; nothing is drawn here, so nothing changes.</summary>
        public void AddEffectToChildren()
        {
        }
    }

    public class CurvedUIRaycaster : MonoBehaviour
    {
        public bool ignoreReversedGraphics = true;
    }

    public class CurvedUIPhysicsRaycaster : MonoBehaviour
    {
    }

    public static class CurvedUIExtensionMethods
    {
        /// <summary>The component of that type on the object, added when missing.</summary>
        public static T AddComponentIfMissing<T>(this Component component) where T : Component
        {
            T existing = component.GetComponent<T>();
            return existing != null ? existing : component.gameObject.AddComponent<T>();
        }
    }
}
