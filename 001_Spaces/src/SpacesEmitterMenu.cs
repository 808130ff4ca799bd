/*
 * Builds and drives the desktop-selection menu for screen sharing. On enable it locates the
 * emitter, the orchestrator and the preview overlay. It finds the desktop 0 and desktop 1 select
 * buttons through their UwcImage children and clones each one into a full-size overlay preview
 * that toggles the same desktop. Choosing a desktop while the emitter is idle selects it,
 * connects, and shows only that desktop's previews. Choosing again, or the emitter turning idle,
 * restores the selection view. Each frame it hides or disconnects desktop 1 when fewer than two
 * desktops remain. OnDisable removes listeners, destroys the clones and restores the screen
 * material.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.Events;
using UnityEngine.UI;
using uWindowCapture;


public class SpacesEmitterMenu : MonoBehaviour
{
    [SerializeField] private ScreenSharingEmitter emitter;
    [SerializeField] private SpacesEmissionOrchestrator emissionOrchestrator;

    [SerializeField] private TextMeshProUGUI statusLabel;
    [SerializeField] private TMP_InputField nameField;

    /// <summary>
    /// Found in the scene on enable if unset; the cloned preview buttons are parented under
    /// overlay.parent.
    /// </summary>
    [HideInInspector] public ScreenSharingPreviewController overlay;
    private Button selectDesktop0Button;
    private Button selectDesktop1Button;
    /// <summary>
    /// Clones of the select buttons made by CreatePreview and destroyed in CleanUp.
    /// </summary>
    private Button overlayDesktop0Button;
    private Button overlayDesktop1Button;

    /// <summary>
    /// True while a desktop's sharing view is shown; Update uses it to fall back to the selection
    /// view once the emitter is idle.
    /// </summary>
    private bool isScreenSharingUIDisplayed = false;

    [SerializeField] private Renderer screenMeshRenderer;
    /// <summary>
    /// Captured on each enable so that CleanUp can put the screen's material back.
    /// </summary>
    Material defaultMaterial;

    private void OnEnable()
    {
        defaultMaterial = screenMeshRenderer.material;
        if (emitter == null)
        {
            emitter = transform.parent.GetComponentInChildren<ScreenSharingEmitter>(true);
        }
        if (emissionOrchestrator == null)
        {
            emissionOrchestrator = transform.parent.GetComponentInChildren<SpacesEmissionOrchestrator>(true);
        }

        if(overlay == null)
        {
            overlay = FindObjectOfType<ScreenSharingPreviewController>(true);
        }
        
        // Buttons are wired before DisableScreenSharingUI sets their visibility.
        ConfigureButtons();

        DisableScreenSharingUI();
    }

    private void OnDisable()
    {
        CleanUp();
    }

    /// <summary>
    /// Listeners are removed and references dropped so the next OnEnable looks up the emitter and
    /// buttons again, clones fresh overlays and wires them once. Without this, a re-enable would
    /// stack duplicate onClick listeners.
    /// </summary>
    public void CleanUp() {
        if (selectDesktop0Button) selectDesktop0Button.onClick.RemoveAllListeners();
        if (selectDesktop1Button) selectDesktop1Button.onClick.RemoveAllListeners();
        selectDesktop0Button = null;
        selectDesktop1Button = null;
        if(overlayDesktop0Button)
        {
            Destroy(overlayDesktop0Button.gameObject);
        }
        if(overlayDesktop1Button)
        {
            Destroy(overlayDesktop1Button.gameObject);
        }
        overlayDesktop0Button = null;
        overlayDesktop1Button = null;
        emitter = null;
        screenMeshRenderer.material = defaultMaterial;
        screenMeshRenderer.enabled = true;
        isScreenSharingUIDisplayed = false;
    }

    void ConfigureButtons()
    {
        // The lookup runs only when a select button is missing. Each UwcImage's desktopIndex picks
        // its button, and only the first match per index is used.
        if (selectDesktop0Button == null || selectDesktop1Button == null)
        {
            UwcImage[] images = GetComponentsInChildren<UwcImage>(true);

            foreach (var image in images)
            {
                if (image.desktopIndex == 0 && selectDesktop0Button == null)
                {
                    selectDesktop0Button = image.GetComponentInParent<Button>();
                    overlayDesktop0Button = CreatePreview(selectDesktop0Button);
                }

                if (image.desktopIndex == 1 && selectDesktop1Button == null)
                {
                    selectDesktop1Button = image.GetComponentInParent<Button>();
                    overlayDesktop1Button = CreatePreview(selectDesktop1Button);
                }
            }
        }

        if (selectDesktop0Button)
        {
            selectDesktop0Button.onClick.AddListener(() =>
            {
                ToggleDesktopConnection(0);
            });
        }

        if(selectDesktop1Button)
        {
            selectDesktop1Button.onClick.AddListener(() =>
            {
                ToggleDesktopConnection(1);
            });
        }

        if (overlayDesktop0Button)
        {
            overlayDesktop0Button.onClick.AddListener(() =>
            {
                ToggleDesktopConnection(0);
            });
            // Overlays start hidden; EnableScreenSharingUI shows the one for the chosen desktop.
            overlayDesktop0Button.gameObject.SetActive(false);
        }

        if(overlayDesktop1Button)
        {
            overlayDesktop1Button.onClick.AddListener(() =>
            {
                ToggleDesktopConnection(1);
            });
            overlayDesktop1Button.gameObject.SetActive(false);
        }
    }

    Button CreatePreview(Button selectDesktopButton)
    {
        if (selectDesktopButton == null)
            return null;

        // The clone is created under overlay.parent and then stretched to fill it: anchors 0 to 1
        // with zero position and zero size delta make its rect match the parent.
        Button preview = Instantiate(selectDesktopButton, Vector3.zero, Quaternion.identity, overlay.parent);
        RectTransform rt = preview.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
		rt.anchorMax = Vector2.one;
		rt.anchoredPosition = Vector2.zero;
		rt.sizeDelta = Vector2.zero;
        // Children are gathered first and destroyed afterwards. Only direct children that hold a
        // UwcImage or a UwcWindowTexture survive.
        List<Transform> objs = new List<Transform>();
        foreach (Transform c in preview.transform)
        {
            if (c.GetComponent<UwcImage>() == null && c.GetComponent<UwcWindowTexture>() == null)
                objs.Add(c.transform);
        }
        foreach (Transform c in objs)
            Destroy(c.gameObject);
        return preview;
    }

    /// <summary>
    /// When the emitter is idle, this selects the desktop, connects and shows its UI. In any other
    /// status the press returns to the selection view, which disconnects only when the status is
    /// Emitting.
    /// </summary>
    public void ToggleDesktopConnection(int index)
    {
        if (emitter.status == ScreenSharingEmitter.Status.Idle)
        {
            emitter.SelectDesktop(index);
            emitter.ConnectScreenSharing();

            EnableScreenSharingUI(index);
        }
        else
        {
            DisableScreenSharingUI();
        }
    }

    /// <summary>
    /// The index must be 0 or 1, and the matching overlay must exist. Only that desktop's select
    /// and overlay buttons stay visible, and the emitter's offline preview and preview image are
    /// pointed at that overlay.
    /// </summary>
    void EnableScreenSharingUI(int index) {
        GameObject selectedOverlay = null;
        isScreenSharingUIDisplayed = true;
        if (index == 0) 
        {
            selectedOverlay = overlayDesktop0Button.gameObject;
            ChangeScreenUIVisibility(0, true);
            ChangeScreenUIVisibility(1, false);
            overlayDesktop0Button?.gameObject.SetActive(true);
            overlayDesktop1Button?.gameObject.SetActive(false);
            emitter.offlinePreview = overlayDesktop0Button.GetComponentInChildren<UwcWindowTexture>();
        }
        else if (index == 1)
        {
            selectedOverlay = overlayDesktop1Button.gameObject;
            ChangeScreenUIVisibility(1, true);
            ChangeScreenUIVisibility(0, false);
            overlayDesktop1Button?.gameObject.SetActive(true);
            overlayDesktop0Button?.gameObject.SetActive(false);
            emitter.offlinePreview = overlayDesktop1Button.GetComponentInChildren<UwcWindowTexture>();
        }

        SetupWorldPreview(selectedOverlay);
        // The Image sits on the overlay's UwcImage child, which is one of the children
        // CreatePreview keeps.
        emitter.previewImage = selectedOverlay.GetComponentInChildren<UwcImage>().GetComponent<Image>();
    }

    void SetupWorldPreview(GameObject overlayButton) {
        if (screenMeshRenderer != null) {
            emitter.previewRenderer = screenMeshRenderer;
        }
        // Hides the menu's second child while sharing, so the menu needs at least two children;
        // DisableScreenSharingUI shows it again.
        transform.GetChild(1).gameObject.SetActive(false);
    }

    void DisableScreenSharingUI() {
        isScreenSharingUIDisplayed = false;
        int count = UwcManager.desktopCount;
        bool visibleSecondary = count > 1;
        ChangeScreenUIVisibility(0, true);
        // Desktop 1's select button is shown only when more than one desktop exists; for example,
        // a desktopCount of 1 hides it.
        ChangeScreenUIVisibility(1, visibleSecondary);
        if (emitter.status == ScreenSharingEmitter.Status.Emitting)
        {
            emitter.DisconnectScreenSharing();
        }

        transform.GetChild(1).gameObject.SetActive(true);
        // ChangeScreenUIVisibility(0, true) above also activates the desktop 0 overlay. These
        // lines hide it again, so this order must be kept.
        overlayDesktop0Button?.gameObject.SetActive(false);
        overlayDesktop1Button?.gameObject.SetActive(false);
    }

    void Update() {
        CheckScreenCount();
        // Falls back to the selection view when the emitter turns idle by other means, such as the
        // orchestrator stopping it after a takeover.
        if (isScreenSharingUIDisplayed && emitter.status == ScreenSharingEmitter.Status.Idle)
            DisableScreenSharingUI();
    }

    void CheckScreenCount() {
        int count = UwcManager.desktopCount;
        // multipleDesktops is true only when more than one desktop exists. While sharing, the desktop
        // 1 button stays visible only if desktop 1 is the one being shared. Sharing desktop 1 is
        // disconnected if the count drops to one or none.
        bool multipleDesktops = count > 1;
        bool visbleSecondary = multipleDesktops;

        if(multipleDesktops && emitter.status != ScreenSharingEmitter.Status.Idle)
            visbleSecondary = emitter.screenRecorder.DesktopIndex == 1;
        ChangeScreenUIVisibility(1, visbleSecondary);
        if(!multipleDesktops && emitter.status != ScreenSharingEmitter.Status.Idle && emitter.screenRecorder.DesktopIndex == 1)
            emitter.DisconnectScreenSharing();
    }

    /// <summary>
    /// Index 0 toggles both the select button and the overlay, while index 1 toggles only the
    /// select button. Desktop 1's overlay is handled solely by Enable/DisableScreenSharingUI.
    /// </summary>
    private void ChangeScreenUIVisibility(int index, bool visible) {
        if (index == 0)
        {
            if (selectDesktop0Button != null)
                selectDesktop0Button.gameObject.SetActive(visible);
            overlayDesktop0Button?.gameObject.SetActive(visible);
        }
        if (index == 1)
        {
            if (selectDesktop1Button != null)
                selectDesktop1Button.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// The orchestrator publishes this name on the next local start of emission.
    /// </summary>
    public void UpdateEmitterName()
    {
        emissionOrchestrator.localEmitterName = nameField.text;
    }
}
