/*
 * Vibrates the Oculus controller whose collider pressed a key, whatever the key or auto-repeat.
 */
using UnityEngine;

namespace VRKB
{
    public class HapticsManagerOculus : MonoBehaviour
    {
        public void OnKeyPress(KeyBehaviour key, Collider collider, bool autoRepeat)
        {
            var c = collider.GetComponentInParent<OculusControllerBehaviour>();
            if (c == null) return;
      
            c.Vibrate();
        }
    }
}
