/*
 * Lets a GameObject carry a reference to an ID tag asset that holds no data, so the tag's identity
 * rests only on which asset is referenced.
 */
using UnityEngine;

namespace Pritatec
{
    public class Identification : MonoBehaviour
    {        
        public IdentificationTag ID;
        public void SetIdentificationTag(IdentificationTag id)
        {
            ID = id;
        }
    }
    
    [CreateAssetMenu(fileName = "ID Tag", menuName = "ScriptableObjects/ID Tag")]
    public class IdentificationTag : ScriptableObject
    {

    }
}
