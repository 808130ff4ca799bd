/*
 * Sets up a networked screen-sharing station after it is spawned. Spawned wires the start button
 * to the child ScreenSharingController and keeps that controller's GameObject. SetScreenData then
 * copies a screen's size and start-button transform into networked properties. Fusion calls the
 * static change handlers when those values change; they scale the setup object, size its camera
 * and place the button, so every peer applies the same layout. The handlers use
 * screenSharingSetup, so Spawned must have found the controller before a change arrives.
 */
using Fusion;
using Pritatec;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting;

public class ScreenSharingAutoSpawnSetupController : NetworkBehaviour
{
    [SerializeField]
    private VRButton startButton;

    private GameObject screenSharingSetup;

    [Networked(OnChanged = nameof(OnSizeChanged))]
    private float size { get; set; }

    [Networked(OnChanged = nameof(OnStartButtonTransformChanged))]
    private TransformStruct startButtonTransform { get; set; }

    /// <summary>
    /// Searches this object and its children; if nothing is found it returns before wiring the
    /// button or setting screenSharingSetup.
    /// </summary>
    public override void Spawned()
    {
        ScreenSharingController screenSharingController = GetComponentInChildren<ScreenSharingController>();
        if (screenSharingController == null)
        {
            Debug.LogError("ScreensharingController not found.");
            return;
        }
        startButton.OnClick.AddListener(screenSharingController.InitScreenShare);
        screenSharingSetup = screenSharingController.gameObject;
    }

    public void SetScreenData(SpacesFixedScreenSharingScreen screenData)
    {
        Debug.Log("SetScreenData called");
        // Writing these networked properties is what triggers OnSizeChanged and
        // OnStartButtonTransformChanged; the values come from screenData, not from this object's
        // own transform.
        size = screenData.size;
        startButtonTransform = new TransformStruct
        {
            position = screenData.vrStartButton.position,
            rotation = screenData.vrStartButton.rotation,
            scale = screenData.vrStartButton.localScale
        };
    }

    [PreserveAttribute]
    public static void OnSizeChanged(Changed<ScreenSharingAutoSpawnSetupController> changed)
    {
        Debug.Log("OnSizeChanged called");
        changed.Behaviour.screenSharingSetup.transform.localScale = new Vector3(changed.Behaviour.size, changed.Behaviour.size, changed.Behaviour.size);
        Debug.Log("Changed.Behaviour.size: " + changed.Behaviour.size + " -> " + changed.Behaviour.screenSharingSetup.transform.localScale + " -> " + changed.Behaviour.screenSharingSetup.transform.position + " -> " + changed.Behaviour.screenSharingSetup.transform.rotation + " -> " + changed.Behaviour.screenSharingSetup.transform.localScale);
        // Half the camera's vertical view is 0.81 of the uniform scale: size 2 gives localScale
        // (2,2,2) and orthographicSize 1.62. The true argument also finds an inactive camera.
        changed.Behaviour.screenSharingSetup.GetComponentInChildren<Camera>(true).orthographicSize = changed.Behaviour.size * 0.81f;
    }

    [PreserveAttribute]
    public static void OnStartButtonTransformChanged(Changed<ScreenSharingAutoSpawnSetupController> changed)
    {
        Debug.Log("OnStartButtonTransformChanged called");
        // Position and rotation are applied in world space, but scale goes to localScale.
        changed.Behaviour.startButton.transform.position = changed.Behaviour.startButtonTransform.position;
        changed.Behaviour.startButton.transform.rotation = changed.Behaviour.startButtonTransform.rotation;
        changed.Behaviour.startButton.transform.localScale = changed.Behaviour.startButtonTransform.scale;
        changed.Behaviour.startButton.GetComponentInChildren<TextMeshPro>().text = "Screensharing";
    }
}
