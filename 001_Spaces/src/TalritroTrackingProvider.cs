/*
 * Forwards tracking events to the platform backend for users logged in as Talritro users. Start
 * subscribes OnSubmitTracking to the helper's static event and OnDestroy removes it. Each
 * submitted event is posted with the player's JWT, and its room name is stored in a static field.
 * The two static methods reuse that stored room to post leave-room and leave-station events with
 * zeroed scores, so they send nothing until a tracking event has set a room.
 */
using Melritec.Spaces;
using Melritec.Spaces.Platform;
using Spaces;
using UnityEngine;

public class TalritroTrackingProvider : MonoBehaviour {
    /// <summary>
    /// Static, so the room is shared with the static leave methods; Start resets it to null so a
    /// room from an earlier instance is not reused.
    /// </summary>
    static string room;

    void Start() {
        TalritroTrackingHelper.OnSubmitTracking += OnSubmitTracking;
        room = null;
    }

    public void OnDestroy() {
        TalritroTrackingHelper.OnSubmitTracking -= OnSubmitTracking;
    }

    void OnSubmitTracking(TalritroTrackingHelper.TrackingData data) {
        if(LocalPlayer.Instance.IsTalritroUser) {
            Debug.Log($"Sending talritro Tracking event to backend.");
            // The action's name is lower-cased with underscores turned into dashes, so a value
            // named Task_Done is sent as "task-done".
            string action = data.action.ToString().ToLower().Replace("_", "-");
            // Stored before posting so later leave events name the most recent room.
            room = data.room;
            SpacesPlatformClient.instance.PostTalritroTrackingEvent(data: null,
                                                                progress: null,
                                                                room_name: data.room,
                                                                action_name: action,
                                                                task_name: data.task,
                                                                points: data.points,
                                                                max_points: data.max_points,
                                                                trys: data.trys,
                                                                jwt: LocalPlayer.Instance.talritro_jwt);
        } else {
            // For other users the event is dropped and only an error is logged.
            Debug.LogError($"Cannot send talritro Tracking Data: Missing JWT, user not logging in as talritro user.");
        }
    }

    public static void SubmitLeaveRoom() {
        // For users who are not Talritro users the method returns without any log, unlike
        // OnSubmitTracking.
        if(LocalPlayer.Instance.IsTalritroUser) {
            // Null or empty means no tracking event has been submitted since Start, so there is no
            // room to leave.
            if(string.IsNullOrEmpty(room)) {
                Debug.Log($"room not set, cannot send leave-station event.");
                return;
            }
            Debug.Log($"Sending talritro leave-room tracking event to backend.");
            SpacesPlatformClient.instance.PostTalritroTrackingEvent(data: null,
                                                                progress: null,
                                                                room_name: room,
                                                                action_name: "leave-room",
                                                                task_name: "",
                                                                points: 0,
                                                                max_points: 0,
                                                                trys: 0,
                                                                jwt: LocalPlayer.Instance.talritro_jwt);
        }
    }

    public static void SubmitLeaveStation() {
        // Same guards as SubmitLeaveRoom: only Talritro users with a stored room send anything.
        if(LocalPlayer.Instance.IsTalritroUser) {
            if(string.IsNullOrEmpty(room)) {
                Debug.Log($"room not set, cannot send leave-station event.");
                return;
            }
            Debug.Log($"Sending talritro leave-station tracking event to backend.");
            // The payload matches the leave-room event except for the action name.
            SpacesPlatformClient.instance.PostTalritroTrackingEvent(data: null,
                                                                progress: null,
                                                                room_name: room,
                                                                action_name: "leave-station",
                                                                task_name: "",
                                                                points: 0,
                                                                max_points: 0,
                                                                trys: 0,
                                                                jwt: LocalPlayer.Instance.talritro_jwt);
        }
    }
}
