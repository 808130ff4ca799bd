/*
 * Shows a text prompt on an XR keyboard when an XR device is active, or otherwise on a desktop
 * dialog with a TMP input field. The entered text goes to the OK or cancel callback given to
 * OpenInputDialog, and only the callbacks of the latest call are kept. Opening disables hotkeys
 * and the rig. Every close path runs CloseDialog before its callback, which re-enables them and
 * hides the keyboard or dialog.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.XR;
using Melritec.Spaces;
using VRKB;

public class ModalInputDialog : MonoBehaviour
{
  public GameObject desktopDialog;
  public GameObject cancelButton;
  public KeyboardBehaviour xrKeyboard;
  public TMP_InputField inputField;

  UnityAction<string> callbackOnOK;
  UnityAction<string> callbackOnCancel;
  string currentText;
  bool allowCancel;

  public void Start()
  {
    xrKeyboard.gameObject.SetActive(false);
    desktopDialog.SetActive(false);
  }

  public void SetInputType(TMP_InputField.ContentType inputType = TMP_InputField.ContentType.Standard)
  {
    this.inputField.contentType = inputType;
  }

  public void OpenInputDialog(string placeholderText, UnityAction<string> callbackOnOK, UnityAction<string> callbackOnCancel, string currenText = null, bool allowCancel = true)
  {
    this.callbackOnOK = callbackOnOK;
    this.callbackOnCancel = callbackOnCancel;
    this.allowCancel = allowCancel;


    // Disable Hotkeys
    Singleton<HotkeyManager>.Instance.DisableHotkeysAndRig();
    cancelButton.SetActive(allowCancel);
    if (XRSettings.isDeviceActive)
    {
      xrKeyboard.gameObject.SetActive(true);
      xrKeyboard.PlaceholderText = placeholderText;
      if (!string.IsNullOrEmpty(currenText)) xrKeyboard.Text = currenText;
      xrKeyboard.Start();
      // Removing before adding keeps a single subscription when the dialog is opened again while
      // the listener is still attached.
      xrKeyboard.OnConfirm.RemoveListener(OnConfirm);
      xrKeyboard.OnConfirm.AddListener(OnConfirm);
      // When cancel cannot be selected, we need to remove so enter key press will cause cancel behavior
      if (allowCancel)
      {
        xrKeyboard.OnCancel.RemoveListener(OnCancel);
        xrKeyboard.OnCancel.AddListener(OnCancel);
      }
    }
    else
    {
      desktopDialog.SetActive(true);
      // Unlike the XR path, a null currenText clears the field here.
      inputField.text = currenText;
      inputField.placeholder.GetComponent<TMP_Text>().text = placeholderText; ;
      // Selection and caret placement run 0.02 seconds later, not within this call.
      Invoke(nameof(SelectAndMoveToEndOfLine), 0.02f);
    }
  }
  public void SelectAndMoveToEndOfLine()
  {
    inputField.MoveToEndOfLine(false, true);
    inputField.Select();
  }

  public void OnOK()
  {
    Debug.Log("OnOK, text is: " + inputField.text);
    CloseDialog();
    callbackOnOK?.Invoke(inputField.text);
  }

  public void OnEndEdit(string text)
  {
    // Only an Enter or Escape press in this frame closes the dialog. Ending the edit any other way
    // leaves it open with its callbacks kept.
    if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
    {
      CloseDialog();
      Debug.Log("OnEndEdit Enter, text: " + inputField.text);
      callbackOnOK?.Invoke(inputField.text);
    }
    else if (Input.GetKeyDown(KeyCode.Escape))
    {
      CloseDialog();
      Debug.Log("OnEndEdit Escape, text: " + inputField.text);
      callbackOnCancel?.Invoke(inputField.text);
    }
  }
  public void OnConfirm(string text)
  {
    CloseDialog();
    Debug.Log("OnConfirm, text: " + text);
    callbackOnOK?.Invoke(text);
  }

  public void OnCancel(string text)
  {
    Debug.Log("OnCancel, text: " + text);
    CloseDialog();
    callbackOnCancel?.Invoke(text);
  }

  /// <summary>
  /// This parameterless variant reports the input field's current text to the cancel callback.
  /// </summary>
  public void OnCancel()
  {
    Debug.Log("OnCancel");
    CloseDialog();
    callbackOnCancel?.Invoke(inputField.text);
  }

  void CloseDialog()
  {
    Singleton<HotkeyManager>.Instance.EnableHotkeysAndRig();
    if (XRSettings.isDeviceActive)
    {
      xrKeyboard.gameObject.SetActive(false);
      xrKeyboard.OnConfirm.RemoveListener(OnConfirm);
      xrKeyboard.OnCancel.RemoveListener(OnCancel);
    }
    else
    {
      desktopDialog.SetActive(false);
    }
  }
}
