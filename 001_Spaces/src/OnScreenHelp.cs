/*
 * Shows one of four help panels, chosen from the current help type, whether the room is multi-user
 * and a visibility flag. It also shows throw hints while the mouse hand holds a throwable object.
 * The hotkey toggles visibility, the start of room loading hides help, and a loaded room shows the
 * default help again. Game mode changes switch between edit and default help. Each event updates
 * this state, then recomputes every panel from it.
 */
using Pritatec;
using Spaces;
using UnityEngine;

public class OnScreenHelp : MonoBehaviour
{
  // disable help for screenshot animation  
  private bool helpVisible = true;

  public enum HelpType //enum for different version of help
  {
    Start,
    Default,
    EditMode
  }
  public RectTransform startRoomInfo;
  public RectTransform singleUserInfo;
  public RectTransform multiUserInfo;
  public RectTransform editModeInfo;
  public GameObject[] throwInfos;
  private SYLERIX_Mouse_Controller mouseController;
  public GameObject singleUserJournalButton;

  HelpType currentHelpType;
  void Start()
  {
    Singleton<HotkeyManager>.Instance.OnToggleHelpDown += OnToggleHelpDown;
    Singleton<GamemodeManager>.Instance.OnGamemodeChanged += GamemodeChanged;
    RoomController.instance.OnStartLoading += HideHelp;
    RoomController.instance.OnRoomLoaded += OnRoomLoaded;
    // The mouse hand's grab and release show or hide the throw hints (its rig may still be inactive).
    mouseController = FindObjectOfType<SYLERIX_Mouse_Controller>(true);
    mouseController.OnGrab.AddListener(CheckThrowInfoShow);
    mouseController.OnRelease.AddListener(CheckThrowInfoShow);
    UpdateOnscreenHelp(HelpType.Start);
  }
  public void HideHelp() //hide help for screenshot animation
  {
    helpVisible = false;
    UpdateOnscreenHelp();
  }
  private void OnRoomLoaded(string room)
  {
    helpVisible = true;
    UpdateOnscreenHelp(HelpType.Default);
  }
  private void OnToggleHelpDown()
  {
    helpVisible = !helpVisible;
    UpdateOnscreenHelp();
  }

  private void UpdateOnscreenHelp()
  {
    // At most one panel is active: start, single-user default, multi-user default or edit. All are
    // hidden while helpVisible is false.
    startRoomInfo.gameObject.SetActive(currentHelpType == HelpType.Start && helpVisible);
    singleUserInfo.gameObject.SetActive(currentHelpType == HelpType.Default && !RoomController.instance.IsMultiUser && helpVisible);
    multiUserInfo.gameObject.SetActive(currentHelpType == HelpType.Default && RoomController.instance.IsMultiUser && helpVisible);
    editModeInfo.gameObject.SetActive(currentHelpType == HelpType.EditMode && helpVisible);
    if (singleUserJournalButton != null)
    {
      // The journal button follows LocalPlayer.IsEventUser on every update, whatever the help
      // visibility.
      singleUserJournalButton.SetActive(LocalPlayer.IsEventUser);
    }
  }

  private void UpdateOnscreenHelp(HelpType value)
  {
    currentHelpType = value;
    UpdateOnscreenHelp();
  }

  void OnDestroy()
  {
    Singleton<GamemodeManager>.Instance.OnGamemodeChanged -= GamemodeChanged;
    Singleton<HotkeyManager>.Instance.OnToggleHelpDown -= OnToggleHelpDown;
    RoomController.instance.OnStartLoading -= HideHelp;
    RoomController.instance.OnRoomLoaded -= OnRoomLoaded;
  }

  void GamemodeChanged(GamemodeManager.Gamemode mode)
  {
    if (mode == GamemodeManager.Gamemode.Edit)
    {
      UpdateOnscreenHelp(HelpType.EditMode);
    }
    else
    {
      UpdateOnscreenHelp(HelpType.Default);
    }
  }

  public void CheckThrowInfoShow()
  {
    // Hints are hidden first, so each early return below leaves them hidden, including after a
    // release when nothing is grabbed.
    foreach (GameObject info in throwInfos) info.SetActive(false);
    if (mouseController == null) mouseController = FindObjectOfType<SYLERIX_Mouse_Controller>();
    if (mouseController != null)
    {
      if (mouseController.grabbedBaseGrabbable == null) return;
      // The exact-type check excludes subclasses of Grabbable. Only an object that is thrown on
      // detach and does not stay kinematic shows the hints.
      if (mouseController.grabbedBaseGrabbable.GetType() == typeof(Grabbable))
      {
        if (!(mouseController.grabbedBaseGrabbable as Grabbable).throwOnDetach || (mouseController.grabbedBaseGrabbable as Grabbable).StayKinematicAfterGrab) return;
      }
      else return;
      foreach (GameObject info in throwInfos) info.SetActive(true);
    }
  }
}
