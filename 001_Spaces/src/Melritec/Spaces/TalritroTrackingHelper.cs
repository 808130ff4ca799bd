using System;

namespace Melritec.Spaces
{
    /// <summary>
    /// The way for room content to report training progress: Submit raises OnSubmitTracking, and
    /// the TalritroTrackingProvider forwards it to the platform backend.
    /// </summary>
    public static class TalritroTrackingHelper
    {
        /// <summary>
        /// The provider sends the name in lowercase with hyphens, e.g. SUBMIT_TASK as "submit-task".
        /// </summary>
        public enum TrackingAction
        {
            ENTER_ROOM,
            ENTER_STATION,
            SUBMIT_TASK
        }

        [Serializable]
        public class TrackingData
        {
            public TrackingAction action;
            public string room;
            public string task;
            public int points;
            public int max_points;
            public int trys;
        }

        public static event Action<TrackingData> OnSubmitTracking;

        public static void Submit(TrackingData data)
        {
            OnSubmitTracking?.Invoke(data);
        }
    }
}
