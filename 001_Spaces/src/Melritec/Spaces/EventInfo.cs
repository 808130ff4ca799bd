using System;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// The event a content scene belongs to and its exercises.
    /// </summary>
    public class EventInfo : MonoBehaviour
    {
        [Serializable]
        public class ExerciseData
        {
            public string exerciseName;
            public string exerciseContentIdentifer;
        }

        public string eventName;
        public ExerciseData[] exercises;
    }
}
