// Stand-in for the screen-sharing add-on's ScreenSharingEmitter (global namespace): shares the selected desktop through its recorder; the listener hears when sharing starts and stops.
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.UI;
using uWindowCapture;

/// <summary>
/// Connecting from Idle jumps straight to Emitting, sets the recorder's desktop and notifies the
/// listener; disconnecting returns to Idle and notifies it.
/// </summary>
public class ScreenSharingEmitter : MonoBehaviour
{
    public enum Status
    {
        Idle,
        Connecting,
        Emitting
    }

    public interface IEmitterListener
    {
        void OnStartEmitting(ScreenSharingEmitter emitter);
        void OnStopEmitting(ScreenSharingEmitter emitter);
    }

    public Status status = Status.Idle;
    public IEmitterListener listener;
    public uWindowCaptureRecorder screenRecorder;
    public UwcWindowTexture offlinePreview;
    public Image previewImage;
    public Renderer previewRenderer;

    int selectedDesktop;

    /// <summary>The desktop that the next sharing captures.</summary>
    public void SelectDesktop(int index)
    {
        selectedDesktop = index;
        if (screenRecorder != null) screenRecorder.DesktopIndex = index;
    }

    public void ConnectScreenSharing()
    {
        if (status != Status.Idle) return;
        if (screenRecorder != null) screenRecorder.DesktopIndex = selectedDesktop;
        status = Status.Emitting;
        Debug.Log("[Voice] screen sharing of desktop " + selectedDesktop + " started");
        if (listener != null) listener.OnStartEmitting(this);
    }

    public void DisconnectScreenSharing()
    {
        if (status == Status.Idle) return;
        status = Status.Idle;
        Debug.Log("[Voice] screen sharing stopped");
        if (listener != null) listener.OnStopEmitting(this);
    }
}
