/*
 * Serves as a base component for hover and focus handling. Its lifecycle, hover and focus methods
 * are all empty virtual hooks for subclasses, backed by an Interactable, a SYLERIX_Controller and
 * a DesktopFocusManager.
 */
using Pritatec;
using Melritec.Spaces;
using UnityEngine;

public class FocusManager : MonoBehaviour
{
    public Interactable interactable;

    [Space] public SYLERIX_Controller controller;
    public DesktopFocusManager focusManager;

    #region UNITY

    protected virtual void Awake()
    {
        // Searches the scene only when no DesktopFocusManager was assigned in the Inspector; the
        // field stays null if the scene has none.
        if (focusManager == null)
        {
            focusManager = FindObjectOfType<DesktopFocusManager>();
        }
    }

    protected virtual void Start()
    {
    }

    protected virtual void OnDestroy()
    {
    }

    protected virtual void Update()
    {
    }

    #endregion

    #region Hover

    public virtual void OnHover(SYLERIX_Controller controller, Interactable interactable)
    {
    }

    public virtual void OnNoHover(SYLERIX_Controller controller, Interactable interactable)
    {
    }

    protected virtual void DisableHover()
    {
    }

    #endregion

    #region Focus

    public virtual void ActivateFocus()
    {
    }

    public virtual void ResetFocus()
    {
    }

    #endregion
}
