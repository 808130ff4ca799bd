/*
 * Boolean story flag asset. _value is the live state, which Reset sets back to startValue.
 * evaluationValue is a separate copy that the log replay rebuilds, and it leaves the live value
 * alone.
 */
using UnityEngine;

namespace StoryEvaluationSystem {
    [CreateAssetMenu(menuName = "StoryEvaluatonSystem/StoryState")]
    public class StoryState : ScriptableObject
    {
        public bool _value;

        public bool startValue;

        [HideInInspector]
        public bool evaluationValue;

        public bool Value
        {
            get {return _value;}
            set {_value = value;}
        }

        public void Reset() {
            _value = startValue;
        }

        public void ResetEvaluationValue() {
            evaluationValue = startValue;
        }
    }
}
