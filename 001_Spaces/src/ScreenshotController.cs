/*
 * Runs a countdown of a blinking red dot with beeps, then renders the main camera into an
 * off-screen texture and plays a shutter sound and flash. It then uploads the image as a JPEG
 * through MediaController. TriggerScreenshotSequence records whether the VR rig is in use, which
 * selects the VR or screen variant of the dot and visuals for the whole sequence. Callers can also
 * run ScreenshotSequence directly to receive the uploaded media object's ID through the callback.
 */
using System.Collections;
using Melritec.Spaces;
using Spaces;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.XR;

/// <summary>
/// Displays a red dot in the center of the screen when a screenshot is taken, captures the visuals and
/// uploads them to the MediaController.
/// </summary>
public class ScreenshotController : MonoBehaviour
{
  /// <summary>
  /// Holds the first controller that awoke; any later one destroys its own GameObject.
  /// </summary>
  public static ScreenshotController instance;

  [Header("References")]

  public Image redDot;
  public Image redDotVR;

  public Image flash;
  public GameObject visuals;
  public GameObject visualsVR;

  [Tooltip("Number of times the dot blinks slowly.")]
  [Header("Slower Blink Settings")]
  public int slowBlinkCount = 3;

  [Tooltip("Interval (seconds) between toggles in the slow blink phase.")]
  public float slowBlinkInterval = 0.5f;

  [Tooltip("Audio clip for the slower blink sequence.")]
  public AudioClip slowBeepSound;

  [Tooltip("Number of times the dot blinks quickly.")]
  [Header("Faster Blink Settings")]
  public int fastBlinkCount = 3;

  [Tooltip("Interval (seconds) between toggles in the fast blink phase.")]
  public float fastBlinkInterval = 0.2f;

  [Tooltip("Audio clip for the faster blink sequence.")]
  public AudioClip fastBeepSound;

  public float flashDuration = 0.1f;

  [Tooltip("Camera shutter audio clip.")]
  public AudioClip shutterSound;
  AudioSource _audioSource;

  AudioSource audioSource
  {
    get
    {
      // Fetched from Spaces_UI_Settings on first use and cached; when it or a clip is missing,
      // that sound is skipped.
      if (_audioSource == null) _audioSource = Spaces_UI_Settings.instance.audioSource_canvasSpace;
      return _audioSource;
    }
  }

  [Tooltip("Delay after the final blink (in seconds) before capturing the screenshot.")]
  [Header("Screenshot Settings")]
  public float captureDelay = 0.5f;

  private string temporaryFilePath;

  private bool vrActive = false;

  void Awake()
  {
    if (instance == null)
    {
      instance = this;
    }
    else
    {
      Debug.LogWarning("Multiple ScreenshotControllers detected. Destroying the extra one.");
      Destroy(gameObject);
    }
  }

  public void TriggerScreenshotSequence()
  {
    this.vrActive = SpacesRigManager.Instance != null && SpacesRigManager.Instance.CurrentRigType == SpacesPlayerRigType.VR;
    StartCoroutine(ScreenshotSequence());
  }


  /// <summary>
  /// Called directly, this uses vrActive from the last TriggerScreenshotSequence call, or false if
  /// there was none. With the defaults the phases last 3 * 2 * 0.5 = 3 s and 3 * 2 * 0.2 = 1.2 s,
  /// so capture starts 4.7 s after the call.
  /// </summary>
  public IEnumerator ScreenshotSequence(System.Action<string> mediaObjectIdCallback = null, bool waitForLoadMessage = true)
  {
    // Show red dot
    visuals.SetActive(!vrActive);
    visualsVR.SetActive(vrActive);
    // First phase: slower blink
    yield return StartCoroutine(BlinkSequence(slowBlinkCount, slowBlinkInterval, slowBeepSound));

    // Second phase: faster blink
    yield return StartCoroutine(BlinkSequence(fastBlinkCount, fastBlinkInterval, fastBeepSound));

    // Wait before capturing
    yield return new WaitForSeconds(captureDelay);
    Camera cam = Camera.main;
    if (cam == null)
    {
      // Without a main camera the sequence ends with no capture and no upload.
      yield break;
    }

    // Hide red dot before capturing
    visualsVR.SetActive(false);
    visuals.SetActive(false);
    // Each axis is capped on its own: a 2560x1440 screen gives 1920x1080, while a 1280x720 screen
    // keeps its size.
    int screenShotWidth = Mathf.Min(Screen.width, 1920);
    int screenShotHeight = Mathf.Min(Screen.height, 1080);

    RenderTexture renderTexture = new RenderTexture(screenShotWidth, screenShotHeight, 24);
    cam.targetTexture = renderTexture;
    Texture2D screenShot = new Texture2D(screenShotWidth, screenShotHeight, TextureFormat.RGB24, false);

    // Fix Fov when taking VR screenshots
    var fov = cam.fieldOfView;
    if (XRSettings.isDeviceActive)
    {
      cam.fieldOfView = 60;
    }

    cam.Render();

    // Read the pixels from the RenderTexture into the Texture2D
    RenderTexture.active = renderTexture;
    screenShot.ReadPixels(new Rect(0, 0, screenShotWidth, screenShotHeight), 0, 0);
    screenShot.Apply();

    // Reset Fov
    cam.fieldOfView = fov;

    // Clean up
    cam.targetTexture = null;
    RenderTexture.active = null;
    Destroy(renderTexture);

    // Shutter click
    if (audioSource != null && shutterSound != null)
    {
      audioSource.PlayOneShot(shutterSound, 0.7f);
    }

    // Flash screen effect
    yield return StartCoroutine(Flash(flashDuration));

    string nameForMedia = System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm");
    byte[] jpegData = ImageConversion.EncodeToJPG(screenShot, quality: 85);
    // The name carries the capture time to the minute, and both optional arguments pass straight
    // through to the upload.
    yield return MediaController.Instance.UploadFileRoutine(jpegData, fileExtension: ".jpg", objectName: nameForMedia + ".jpg", mediaObjectIdCallback: mediaObjectIdCallback, waitForLoadMessage: waitForLoadMessage);
  }

  /// <summary>
  /// Toggles the red dot on and off with the given count and interval, plays a beep each toggle.
  /// </summary>
  private IEnumerator BlinkSequence(int blinkCount, float blinkInterval, AudioClip beep)
  {
    // Each blink shows the dot for one interval and hides it for one, so a phase takes blinkCount
    // * 2 * blinkInterval seconds.
    for (int i = 0; i < blinkCount; i++)
    {

      redDot.enabled = !vrActive;
      redDotVR.enabled = vrActive;
      if (audioSource != null && beep != null)
      {
        audioSource.PlayOneShot(beep, 0.8f);
      }

      yield return new WaitForSeconds(blinkInterval);
      redDot.enabled = false;
      redDotVR.enabled = false;
      yield return new WaitForSeconds(blinkInterval);
    }
  }

  private IEnumerator Flash(float duration)
  {
    if (XRSettings.isDeviceActive)
    {
      // In XR the flash uses the camera's OVRScreenFade, set to white and the flash duration, then
      // restored. The flash is skipped when the camera has no fader.
      OVRScreenFade fader = Camera.main.GetComponent<OVRScreenFade>();
      if (fader == null)
      {
        yield break;
      }
      float prevTime = fader.fadeTime;
      Color prevColor = fader.fadeColor;
      fader.fadeTime = duration;
      fader.fadeColor = Color.white;
      fader.FadeIn();
      yield return new WaitForSeconds(duration);
      fader.fadeTime = prevTime;
      fader.fadeColor = prevColor;
    }
    else
    {
      flash.color = new Color(1, 1, 1, 1);
      flash.enabled = true;
      float time = 0;
      while (time < duration)
      {
        time += Time.deltaTime;
        // Alpha falls linearly from 1 to 0: with a duration of 0.1, it is 0.5 after 0.05 s.
        flash.color = new Color(1, 1, 1, 1 - time / duration);
        yield return null;
      }
      flash.enabled = false;
    }
  }

  /// <summary>
  /// Loads the temporarily saved image from disk into a Texture2D.
  /// Returns null if the file does not exist.
  /// </summary>
  public Texture2D LoadTemporaryScreenshot()
  {
    if (string.IsNullOrEmpty(temporaryFilePath) || !System.IO.File.Exists(temporaryFilePath))
    {
      Debug.LogWarning("No screenshot found at: " + temporaryFilePath);
      return null;
    }

    byte[] fileData = System.IO.File.ReadAllBytes(temporaryFilePath);
    Texture2D loadedTexture = new Texture2D(2, 2);
    loadedTexture.LoadImage(fileData);
    return loadedTexture;
  }
}
