/*
 * Alternates between invoking two Unity events. The flag records which event the next DoToggle
 * fires. SetStateA and SetStateB fire one event directly and point the flag at the other.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{

    public class Toggle : MonoBehaviour
    {
        [Tooltip("The states toggled between.")]
        public UnityEvent stateA;
        [Tooltip("The states toggled between.")]
        public UnityEvent stateB;

        bool state = false;

        private void Awake()
        {
            // Starting as true makes the first DoToggle fire stateA.
            state = true;
        }
        public void DoToggle()
        {
            if (state)
            {
                stateA.Invoke();
            }
            else
            {
                stateB.Invoke();
            }

            state = !state;
        }

        public void SetStateA()
        {
            stateA.Invoke();
            state = false;
        }

        public void SetStateB()
        {
            stateB.Invoke();
            state = true;
        }
    }
}
