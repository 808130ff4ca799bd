/*
 * Keeps a link button's label and target address in step with the WorkspaceObject on the same
 * GameObject and with the UI beneath it. Setting ButtonText stores the text on the WorkspaceObject
 * and copies it into every TextMeshProUGUI child, inactive ones included. Setting LinkUrl
 * normalizes the address, stores it as the WorkspaceObject's link and hands it to the child
 * UILinkButton. Start waits one frame, then feeds the stored values back through both setters so
 * the children show them.
 */
using System;
using System.Collections;
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using Melritec.Spaces;
using TMPro;
using UnityEngine;

[Serializable]
public class AdditionalWorkspaceProperties
{
  public bool isInitialized;
}

public class LinkButtonSettings : MonoBehaviour
{
  // Store the string values
  private string buttonText;
  private string linkUrl;

  private WorkspaceObject _wo;
  /// <summary>
  /// Looked up on first use and cached, so the setters also work when called before Start.
  /// </summary>
  private WorkspaceObject wo
  {
    get
    {
      if (_wo == null)
      {
        _wo = GetComponent<WorkspaceObject>();
      }
      return _wo;
    }
  }

  // Public properties for Editor to call
  public string ButtonText
  {
    get => buttonText;
    set
    {
      if (buttonText != value)
      {
        buttonText = value;
        wo.textFieldContent = value;
        RefreshButtonTextVisuals();
      }
    }
  }

  public void RefreshButtonTextVisuals()
  {
    foreach (var text in GetComponentsInChildren<TextMeshProUGUI>(true))
    {
      text.text = wo.textFieldContent;
    }
  }

  public string LinkUrl
  {
    get => linkUrl;
    set
    {
      if (linkUrl != value)
      {
        // Validate the URL
        string validatedUrl = ValidateUrl(value);
        linkUrl = validatedUrl;
        wo.link = validatedUrl;

        // Show what was changed if URL was modified
        if (validatedUrl != value)
        {
          Debug.LogWarning($"URL was automatically corrected from '{value}' to '{validatedUrl}'", this);
          // The inspector is reloaded so it shows the corrected address instead of what was typed.
          RefreshInspector();
        }
        UpdateURL();
      }
    }
  }

  public void UpdateURL()
  {
    GetComponentInChildren<UILinkButton>(true).url = wo.link;
  }

  IEnumerator Start()
  {
    yield return null;
    // The backing fields start null, so these calls refresh the children only when the stored
    // values are non-null.
    ButtonText = wo.textFieldContent;
    LinkUrl = wo.link;
  }

  // URL validation method
  private string ValidateUrl(string url)
  {
    if (string.IsNullOrEmpty(url))
    {
      return url;
    }

    // Strip line breaks and surrounding whitespace
    url = url.Replace("\n", "").Replace("\r", "").Trim();
    // Check if URL already has a protocol (case-insensitive)
    if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
    {
      return url;
    }

    // Add https:// if it doesn't have a protocol
    return "https://" + url;
  }

  public void OpenLink()
  {
    if (!string.IsNullOrEmpty(LinkUrl))
    {
      Debug.Log($"Opening link: {LinkUrl}", this);
      Application.OpenURL(LinkUrl);
    }
    else
    {
      Debug.LogWarning("LinkUrl is empty. Cannot open link.", this);
    }
  }

  public void RefreshInspector()
  {
    IRuntimeEditor editor = IOC.Resolve<IRuntimeEditor>();
    if (editor != null)
    {
      editor.ActivateWindow(RuntimeWindowType.Scene);
      GetComponent<ExposeToEditor>().ReloadComponentEditor(this, true);
    }
  }
}
