/*
 * A networked sticky note whose text, color and size are stored in Fusion networked properties.
 * Edits from the input dialog and from the color and size buttons first await state authority,
 * then write those properties. The change handlers apply the new values to the text, material and
 * scale; when the note spawns with a non-default color, Restore applies them instead. Action
 * buttons show while the controller or the UI pointer hovers the note. Holding the delete button
 * for two seconds, or a forwarded delete from Deletable, waits for authority and then despawns the
 * note.
 */
using System.Collections;
using System.Collections.Generic;
using Fusion;
using Fusion.XR.Shared;
using Melritec.Spaces;
using Pritatec;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting;
using UnityEngine.UI;

public class StickyNote : NetworkBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    [Networked(OnChanged = nameof(TextChanged))]
    public NetworkString<_512> noteText { get; set; }
    [SerializeField]
    [Networked(OnChanged = nameof(ColorChanged))]
    public Color noteColor { get; set; }
    [SerializeField]
    [Networked(OnChanged = nameof(SizeChanged))]
    public uint noteSize { get; set; }

    public GameObject noteObjectParent;
    public MeshRenderer noteMesh;
    public Canvas canvas;
    public TextMeshProUGUI textObject;
    public StickyNoteProperties.Size size;

    [SerializeField] private Image colorSwapIcon;
    [SerializeField] private UnityEngine.UI.Toggle colorSwapAction;
    [SerializeField] private UnityEngine.UI.Toggle sizeSwapAction;

    [SerializeField] private GameObject actionButtons;
    [SerializeField] private GameObject actionContent;
    [SerializeField] private GameObject deleteButton;
    [SerializeField] private GameObject colorButtonParent;
    [SerializeField] private GameObject sizeButtonParent;
    [SerializeField] private List<Image> colors;
    [SerializeField] private List<Vector3> scales;

    [SerializeField] private DeleteHandler deleteHandler;

    [SerializeField] private Deletable deletable;
    private ModalInputDialog inputDialog;

    private Grabbable grabbable;
    /// <summary>
    /// Seconds the delete button must be held; DeleteTimer divides elapsed time by this to get the
    /// progress fill.
    /// </summary>
    private float deleteTimer = 2.0f;

    private bool isConfirmDialogOpen = false;
    private bool isColliderHovering = false;  // Track if the SYLERIX_Collider is hovering
    private bool isCanvasHovering = false;    // Track if the Canvas is hovering

    private bool deleteTimerActive = false;
    private Coroutine deleteCoroutine;

    public Color color = Color.yellow;

    void Awake()
    {
        grabbable = GetComponent<Grabbable>();
        // Replaces any serialized deletable reference with the component on this object.
        deletable = GetComponent<Deletable>();
        deletable.OnForwardDelete += DeleteWithController;
        colorSwapAction.onValueChanged.AddListener(ToggleColorChangeButtons);
        sizeSwapAction.onValueChanged.AddListener(ToggleSizeChangeButtons);
        grabbable.OnHoverStart += OnHoverStart;
        grabbable.OnHoverEnd += OnHoverEnd;

        // Buttons start hidden until a hover sets one of the hover flags.
        HideButtons();
    }

    private void DeleteWithController()
    {
        ConfirmDeletion();
    }

    private void OnDestroy()
    {
        colorSwapAction.onValueChanged.RemoveListener(ToggleColorChangeButtons);
        sizeSwapAction.onValueChanged.RemoveListener(ToggleSizeChangeButtons);
        grabbable.OnHoverStart -= OnHoverStart;
        grabbable.OnHoverEnd -= OnHoverEnd;
    }

    void Start()
    {
        // The true argument includes inactive objects, so a dialog that starts disabled is still
        // found.
        inputDialog = FindObjectOfType<ModalInputDialog>(true);
        // Applies the serialized size before any networked value is restored; Restore or
        // SizeChanged can replace it later.
        SetSize((int)size);
    }

    public void EditNote()
    {
        // Prefills the dialog with the current text. An empty note shows a placeholder and starts
        // with an empty field. OnConfirmEditNote receives the confirmed text.
        inputDialog.OpenInputDialog(!string.IsNullOrEmpty(textObject.text) ? textObject.text : "Inhalt der Notiz", OnConfirmEditNote, null, !string.IsNullOrEmpty(textObject.text) ? textObject.text : "");
    }

    /// <summary>
    /// noteColor defaults to all-zero transparent black, so a note whose color was never set skips
    /// Restore and keeps its serialized look.
    /// </summary>
    public override void Spawned()
    {
        // the spawn state (restored or joined late) raises no change callbacks
        if (noteColor != default)
            Restore();
    }

    public void Restore()
    {
        color = noteColor;
        // noteSize is a uint that is cast through int to the enum, so 1 becomes medium.
        size = (StickyNoteProperties.Size)(int)noteSize;
        ChangeText(noteText.ToString());
        SetColor(color);
        SetSize((int)size);
    }

    #region AdditionalProperties
    private void ToggleColorChangeButtons(bool state)
    {
        // Opening either panel closes the other, so at most one picker is visible.
        colorButtonParent.SetActive(state);
        sizeButtonParent.SetActive(false);
    }
    private void ToggleSizeChangeButtons(bool state)
    {
        sizeButtonParent.SetActive(state);
        colorButtonParent.SetActive(false);
    }
    #endregion

    #region Hovering
    private void OnHoverStart(SYLERIX_Controller controller, Interactable interactable)
    {
        isColliderHovering = true;
        SetButtonState();
    }

    private void OnHoverEnd(SYLERIX_Controller controller, Interactable interactable)
    {
        isColliderHovering = false;
        SetButtonState();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        isCanvasHovering = true;
        SetButtonState();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isCanvasHovering = false;
        SetButtonState();
    }

    #endregion

    #region Delete

    public void OnDeleteButtonHold()
    {
        if (!deleteTimerActive)
        {
            // The deleteTimerActive check stops repeated hold events from starting a second timer.
            deleteCoroutine = StartCoroutine(DeleteTimer());
        }
    }

    public void OnDeleteButtonReleased()
    {
        if (deleteTimerActive)
        {
            ResetDeleteTimer();
        }
    }

    public IEnumerator DeleteTimer()
    {
        deleteTimerActive = true;
        float passedTime = 0f;
        while (passedTime < deleteTimer)
        {
            // With 0.02 second frames, the fill reaches 0.5 after 50 frames, and the loop ends
            // once passedTime reaches 2.
            passedTime += Time.deltaTime;
            // update fill amount 0-1
            deleteHandler.progressCircle.fillAmount = passedTime / deleteTimer;
            yield return null;
        }

        // Timer completed
        ResetDeleteTimer();
        // Progress and the flag are cleared before deletion, which then awaits authority.
        ConfirmDeletion();
    }

    /// <summary>
    /// Resets the delete timer state, stopping the coroutine and resetting the progress circle.
    /// </summary>
    private void ResetDeleteTimer()
    {
        if (deleteCoroutine != null)
        {
            StopCoroutine(deleteCoroutine);
        }
        deleteHandler.progressCircle.fillAmount = 0f;
        deleteTimerActive = false;
    }
    #endregion

    #region ButtonControls
    private void SetButtonState()
    {
        // Buttons hide only when both hover sources have ended.
        if (isColliderHovering || isCanvasHovering)
        {
            ShowButtons();
        }
        else
        {
            HideButtons();
        }
    }

    private void HideButtons()
    {
        actionButtons.SetActive(false);
        actionContent.SetActive(false);
    }

    private void ShowButtons()
    {
        actionButtons.SetActive(true);
        actionContent.SetActive(true);
    }
    #endregion

    #region Edit Functions

    public async void OnSetColor(int colorEnumIndex)
    {
        // Waits up to 8 seconds for state authority. colorEnumIndex indexes the colors list of
        // Images, and that Image's color becomes the networked value.
        await Object.WaitForStateAuthority(8f);
        noteColor = colors[colorEnumIndex].color;
    }

    public async void OnSetSize(int sizeValue)
    {
        await Object.WaitForStateAuthority(8f);
        // The change handler, not this method, applies the new scale.
        noteSize = (uint)sizeValue;
    }

    private void SetColor(Color color)
    {
        // Copies the current shared material and assigns the copy back, so the recolor affects
        // only this renderer and not others sharing the original material.
        Material newMaterial = new Material(noteMesh.sharedMaterial);
        colorSwapIcon.color = color;
        newMaterial.color = color;
        noteMesh.sharedMaterial = newMaterial;
    }

    private void SetSize(int sizeValue)
    {
        // sizeValue indexes scales directly, so it must be below the list's count; small, medium
        // and large are 0, 1 and 2.
        noteObjectParent.transform.localScale = scales[sizeValue];
    }
    #endregion

    #region Delete Future
    private async void ConfirmDeletion()
    {
        await Object.WaitForStateAuthority(8f);
        // Despawn runs only with state authority; otherwise the note stays and a warning is
        // logged.
        if (Object.HasStateAuthority)
        {
            Runner.Despawn(Object);
        }
        else
        {
            Debug.LogWarning("Failed to get Authority!", this);
        }

        isConfirmDialogOpen = false;
    }

    private void CancelDeletion()
    {
        isConfirmDialogOpen = false;
    }
    #endregion

    #region OnChangedHandlers
    private async void OnConfirmEditNote(string text)
    {
        await Object.WaitForStateAuthority(8f);
        noteText = text;
    }

    void ChangeText(string noteContent)
    {
        // Null or empty text is ignored, so the previous text stays displayed.
        if (!string.IsNullOrEmpty(noteContent))
        {
            textObject.text = noteContent;
        }
    }

    [PreserveAttribute]
    protected static void TextChanged(Changed<StickyNote> changed)
    {
        changed.Behaviour.ChangeText(changed.Behaviour.noteText.ToString());
    }

    [PreserveAttribute]
    protected static void ColorChanged(Changed<StickyNote> changed)
    {
        // Also updates the plain color field so it matches the networked value.
        changed.Behaviour.color = changed.Behaviour.noteColor;
        changed.Behaviour.SetColor(changed.Behaviour.noteColor);
    }

    [PreserveAttribute]
    protected static void SizeChanged(Changed<StickyNote> changed)
    {
        changed.Behaviour.size = (StickyNoteProperties.Size)(int)changed.Behaviour.noteSize;
        changed.Behaviour.SetSize((int)changed.Behaviour.noteSize);

    }
    #endregion

}
