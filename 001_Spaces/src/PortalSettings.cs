/*
 * Exposes a portal's title, linked workspace and public-access flag to the runtime editor. It
 * mirrors them into the WorkspaceObject on the same GameObject and into the child Portal
 * component. Start restores the access flag and, when a workspace identifier is stored, the title
 * and workspace name. SetWorkspace takes a chosen workspace, writes all three values to the
 * WorkspaceObject and closes the browser popup.
 */
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using Battlehub.Utils;
using Battlehub.UIControls.DockPanels;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using Melritec.Spaces.Platform;
using UnityEngine;
using TMPro;
using Melritec.Spaces;
using Spaces.Workspace.UI;

public class PortalSettings : MonoBehaviour
{
    private string portalTitle;
    /// <summary>
    /// A changed title is saved to both the field and the WorkspaceObject, then the labels are
    /// redrawn. An unchanged title does nothing.
    /// </summary>
    public string PortalTitle
    {
        get
        {
            return portalTitle;
        }
        set
        {
            if (portalTitle != value)
            {
                portalTitle = value;
                wo.portalTitle = value;
                RefresNameVisuals();
            }
        }
    }
    /// <summary>
    /// Every TextMeshPro text under this object, inactive ones included, shows the stored title,
    /// except texts tagged "Lock".
    /// </summary>
    public void RefresNameVisuals()
    {
        var texts = GetComponentsInChildren<TextMeshProUGUI>(true);
        foreach (var text in texts)
        {
            if (text.gameObject.tag == "Lock")
            {
                continue;
            }
            text.text = wo.portalTitle;
        }
    }

    private string workspaceName;
    /// <summary>
    /// The setter discards the value and reloads the inspector, so the shown name goes back to the
    /// one fetched from the platform.
    /// </summary>
    public string WorkspaceName 
    { 
        get 
        {
            return workspaceName;
        }
        set
        {
            // Don't allow editing through inspector since this is set through workspace assignment
            RefreshInspector();
        }
    }

    /// <summary>
    /// Reads and writes the child Portal directly. Nothing is saved to the WorkspaceObject here;
    /// RefreshIdentifier and SetWorkspace do that.
    /// </summary>
    public string workspaceIdentifier
    {
        get
        {
            return Portal.workspaceIdentifier;
        }
        set
        {
            Portal.workspaceIdentifier = value;
        }
    }

    public string contentIdentifier
    {
        get
        {
            return Portal.contentIdentifier;
        }
        set
        {
            Portal.contentIdentifier = value;
        }
    }

    /// <summary>
    /// The Portal holds the value. A change is also saved to the WorkspaceObject, and the access
    /// check is rerun so the portal's button state follows.
    /// </summary>
    public bool AllowPublicAccess 
    { 
        get 
        {
            return Portal.allowPublicAccess;
        }
        set
        {
            if (Portal.allowPublicAccess != value)
            {
                Portal.allowPublicAccess = value;
                wo.portalAllowPublicAccess = value;
                // Refresh portal access check when this setting changes
                RefreshPortalAccessCheck();
            }
        }
    }

    private Portal _portal;
    /// <summary>
    /// When no Portal child exists, this logs an error, returns null and searches again on the next
    /// access.
    /// </summary>
    private Portal Portal
    {
        get
        {
            if(_portal == null)
            {
                _portal = GetComponentInChildren<Portal>();
                if(_portal == null)
                {
                    Debug.LogError("PortalSettings: No Portal component found on PortalSettings!");
                }
            }
            return _portal;
        }
    }
    private WorkspaceObject _wo;
    private WorkspaceObject wo
    {
        get
        {
            if(_wo == null)
            {
                _wo = GetComponent<WorkspaceObject>();
            }
            return _wo;
        }
    }


    /// <summary>
    /// The access flag is always restored. An empty stored identifier stops the restore before the
    /// title and workspace name.
    /// </summary>
    private IEnumerator Start()
    {
        yield return null;
        RefreshAllowPublicAccess();
        if(wo.portalWSIdentifier == ""){
            yield break;
        }
        PortalTitle = wo.portalTitle;
        RefreshIdentifier();
    }

    /// <summary>
    /// The workspace name is filled in when the response arrives, and the inspector is not reloaded
    /// here.
    /// </summary>
    public void RefreshIdentifier()
    {
        workspaceIdentifier = wo.portalWSIdentifier;
        
        // Fetch workspace info to display the name
        SpacesPlatformClient.instance.GetSingleWorkspaceInfo((SpacesPlatformClient.ApiMessage msg) => 
        {
            workspaceName = msg.workspace.name;
        }, null, workspaceIdentifier);
    }

    public void RefreshAllowPublicAccess()
    {
        // Update Portal component
        Portal.allowPublicAccess = wo.portalAllowPublicAccess;
        
        // Refresh portal access check to update button visibility/interactability
        RefreshPortalAccessCheck();
    }

    /// <summary>
    /// Does nothing when there is no PortalHandler child.
    /// </summary>
    private void RefreshPortalAccessCheck()
    {
        // Find PortalHandler in children and call RefreshAccessCheck to update button visibility
        PortalHandler portalHandler = GetComponentInChildren<PortalHandler>();
        if (portalHandler != null)
        {
            portalHandler.RefreshAccessCheck();
        }
    }

    private Transform workspaceBrowserWindow = null;
    private RectTransform popup;

    /// <summary>
    /// Keeps the window handle so SetWorkspace can close it. The first RegionPopupBehaviour in the
    /// scene is centred and has this component registered with its WorkspaceUIController.
    /// </summary>
    public void OpenWorkspaceBrowser()
    {
        Debug.Log("Opening Workspace Browser", this);
        var windowManager = IOC.Resolve<IWindowManager>();

        workspaceBrowserWindow = windowManager.CreatePopup("SpacesWorkspaceBrowserRTE", new Vector2(500, -200), false, 10, 10);
        
        popup = FindObjectOfType<RegionPopupBehaviour>().GetComponent<RectTransform>();
        popup.pivot = new Vector2(0.5f, 0.5f);
        popup.localPosition = new Vector3(0, 0, 0);
        
        popup.GetComponentInChildren<WorkspaceUIController>().SetPortalSettings(this);
    }

    /// <summary>
    /// An existing title is kept. Only a null or empty title takes the workspace name; a blank
    /// title with workspace "Lab" becomes "Lab".
    /// </summary>
    public void SetWorkspace(SpacesPlatformClient.Workspace workspace)
    {
        this.workspaceIdentifier = workspace.identifier;
        if (PortalTitle == null || PortalTitle == "")
        {
            PortalTitle = workspace.name;
        }
        this.workspaceName = workspace.name;
        
        wo.portalWSIdentifier = this.workspaceIdentifier;
        wo.portalTitle = this.PortalTitle;
        wo.portalAllowPublicAccess = Portal.allowPublicAccess;

        var windowManager = IOC.Resolve<IWindowManager>();

        if(workspaceBrowserWindow != null)
        {
            windowManager.DestroyWindow(workspaceBrowserWindow);
            workspaceBrowserWindow = null;
        }
        RefreshInspector();
        
        Debug.Log("Workspace with ID " + workspaceIdentifier + " assigned to portal.", this.gameObject);
    }

    public void RefreshInspector()
    {
        var runtimeEditor = IOC.Resolve<IRuntimeEditor>();
        if (runtimeEditor != null)
        {
            runtimeEditor.ActivateWindow(RuntimeWindowType.Scene);

            GetComponent<ExposeToEditor>().ReloadComponentEditor(this, true);
        }
    }
}
