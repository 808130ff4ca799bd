/*
 * Runs the same seminar-join flow as SeminarHelper, started from UI. StartEnterMeetingCode opens
 * the scene's ModalInputDialog, and its confirm callback posts the entered code. Replies and
 * failures are also written to messageText.
 */
using UnityEngine;

using Melritec.Spaces.Platform;
using static Melritec.Spaces.Platform.SpacesPlatformClient;
using UnityEngine.UI;
using TMPro;

public class SeminarUI : MonoBehaviour
{
    public GameObject keyboard;
    public TMP_Text messageText;

    public void StartEnterMeetingCode()
    {
        FindObjectOfType<ModalInputDialog>().OpenInputDialog("Seminar Code...", OnConfirmEnterSeminarCode, null);
    }

    private string lastSeminarCode;

    public void OnConfirmEnterSeminarCode(string seminarCode)
    {
        Debug.Log("Meeting Code: " + seminarCode);
        // Kept for the success callback, which needs the code to enter the seminar.
        lastSeminarCode = seminarCode;
        SpacesPlatformClient.instance.PostJoinSeminar(JoinSeminarCallbackOnSuccess, CallbackOnFail, seminarCode);
    }

    // Callback success after sent entered meeting code to server to verify
    public void JoinSeminarCallbackOnSuccess(ApiMessage msg)
    {
        Debug.Log("Success: " + msg.message);

        // Shown before the seminar check, so a reply without a usable seminar still displays its
        // message.
        messageText.text = msg.message;

        if (msg.seminar != null && msg.seminar.assetBundleName != null &&
            msg.seminar.assetBundleName.Length > 0)
        {
            Debug.Log("Entering Meeting, location: " + msg.seminar.locationName + ", assetBundle: " + msg.seminar.assetBundleName);

            AssetBundleLoader.LoadMode mode = (AssetBundleLoader.LoadMode) msg.seminar.assetBundleLoadMode;
            FindObjectOfType<Spaces.RoomController>().EnterSeminar(lastSeminarCode, msg.seminar.normcoreRoomName, msg.seminar.assetBundleName, mode);
        }
    }

    public void CallbackOnSuccess(ApiMessage msg)
    {
        Debug.Log("Success: " + msg.message);
        messageText.text = msg.message;
    }

    public void CallbackOnFail(string msg)
    {
        Debug.Log("Fail: " + msg);
        messageText.text = msg;
    }
}
