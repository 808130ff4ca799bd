/*
 * Sends a seminar code to the platform client. When the reply describes a seminar with a non-empty
 * asset bundle name, it hands the code, network room name, bundle and load mode to the scene's
 * RoomController to enter it. The code is kept in a field between request and reply, so each reply
 * is paired with the most recently sent code.
 */
using UnityEngine;

using Melritec.Spaces.Platform;
using static Melritec.Spaces.Platform.SpacesPlatformClient;
using UnityEngine.UI;

public class SeminarHelper : MonoBehaviour
{
    private string lastSeminarCode;

    public void EnterSeminar(string seminarCode)
    {
        Debug.Log("Meeting Code: " + seminarCode);
        lastSeminarCode = seminarCode;
        SpacesPlatformClient.instance.PostJoinSeminar(JoinSeminarCallbackOnSuccess, CallbackOnFail, seminarCode);
    }

    // Callback success after sent entered meeting code to server to verify
    public void JoinSeminarCallbackOnSuccess(ApiMessage msg)
    {
        Debug.Log("Success: " + msg.message);

        if (msg.seminar != null && msg.seminar.assetBundleName != null &&
            msg.seminar.assetBundleName.Length > 0)
        {
            Debug.Log("Entering Meeting, location: " + msg.seminar.locationName + ", assetBundle: " + msg.seminar.assetBundleName);

            // The reply carries the load mode as a number, which is cast directly to
            // AssetBundleLoader.LoadMode.
            AssetBundleLoader.LoadMode mode = (AssetBundleLoader.LoadMode) msg.seminar.assetBundleLoadMode;
            FindObjectOfType<Spaces.RoomController>().EnterSeminar(lastSeminarCode, msg.seminar.normcoreRoomName, msg.seminar.assetBundleName, mode);
        }
    }

    public void CallbackOnSuccess(ApiMessage msg)
    {
        Debug.Log("Success: " + msg.message);
    }

    public void CallbackOnFail(string msg)
    {
        Debug.Log("Fail: " + msg);
    }
}
