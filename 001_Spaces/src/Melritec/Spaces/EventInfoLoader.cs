/*
 * On each scene load, finds an EventInfo in the scene (inactive ones included), gives it a fixed
 * event name and fills its exercises from the local event user's locations, one exercise per
 * location.
 */
using System.Collections.Generic;
using Melritec.Spaces.Platform;
using UnityEngine;
using Spaces;

namespace Melritec.Spaces
{
    public class EventInfoLoader : MonoBehaviour
    {
        void Start()
        {
            // Subscribed once in Start; LoadEventInfo then runs every time the room controller
            // raises OnSceneLoaded.
            RoomController.instance.OnSceneLoaded += LoadEventInfo;
        }

        private void LoadEventInfo()
        {
            //Find EventInfo in scene
            EventInfo eventInfo = GameObject.FindObjectOfType<EventInfo>(true);

            //Ensure EventInfo exists in scene before setting the exercises
            if (eventInfo == null)
            {
                Debug.Log("EventInfo not found in scene.");
                return;
            }
            
            eventInfo.eventName = "My Test Event in Spaces";

            // Starts empty, so exercises becomes an empty array, not null, when the player is not
            // an event user or has no locations.
            List<EventInfo.ExerciseData> exerciseData = new List<EventInfo.ExerciseData>();
            if (LocalPlayer.IsEventUser && Singleton<LocalPlayer>.Instance.LocalAppUser.event_user.event_locations != null)
            {
                //Create new ExerciseData objects in EventInfo based on the event user locations
                foreach (SpacesPlatformClient.Content content in Singleton<LocalPlayer>.Instance.LocalAppUser.event_user.event_locations)
                {
                    // Location name becomes the exercise name and the asset bundle name its
                    // content identifier.
                    exerciseData.Add(new EventInfo.ExerciseData
                    {
                        exerciseName = content.locationName,
                        exerciseContentIdentifer = content.assetBundleName
                    });
                }
            }

            //Set exercises
            eventInfo.exercises = exerciseData.ToArray();
        }
    }
}
