/*
 * Changes the attached CharacterController's height by a fixed step, after Start hands this
 * component to the HotkeyManager singleton.
 */
using UnityEngine;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(CharacterController))]
    public class HeightController : MonoBehaviour

    {
        /// <summary>
        /// Height change in world units per MoveUp or MoveDown call; 100 calls shift height by 1.
        /// </summary>
        public float step = 0.01f;
        CharacterController cc;
        private void Start()
        {
            cc = GetComponent<CharacterController>();
            Singleton<HotkeyManager>.Instance.InitHeightController(this);
        }

        public void MoveUp()
        {
            cc.height = cc.height + step;
        }
        public void MoveDown()
        {
            if(cc.height <= 0) { return; }
            cc.height = cc.height - step;
        }
    }
}
