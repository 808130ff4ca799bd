/*
 * Lists the PortalSettings members shown in the runtime editor inspector: the title, workspace
 * name and public-access flag as properties, and the workspace browser as an action. Workspace
 * Name appears as an editable property, but its setter discards input and reloads the inspector,
 * so only SetWorkspace or RefreshIdentifier change what it shows.
 */
using Battlehub.RTEditor;
using Battlehub.Utils;

public class PortalSettingsDescriptor : ComponentDescriptorBase<PortalSettings>
{
    public override PropertyDescriptor[] GetProperties(ComponentEditor editor, object converter)
    {
        return new[]
        {
            new PropertyDescriptor("Portal Title", editor.Components, Battlehub.Utils.Strong.PropertyInfo((PortalSettings x) => x.PortalTitle), "The title of the portal that will be displayed in the UI."),
            new PropertyDescriptor("Workspace Name", editor.Components, Battlehub.Utils.Strong.PropertyInfo((PortalSettings x) => x.WorkspaceName), "The name of the workspace that this portal will display."),
            new PropertyDescriptor("Allow Public Access", editor.Components, Battlehub.Utils.Strong.PropertyInfo((PortalSettings x) => x.AllowPublicAccess), "When enabled, any user can use this portal. When disabled, only users with explicit access can use the portal."),
            new PropertyDescriptor("Open Workspace Browser", editor.Components, Battlehub.Utils.Strong.MethodInfo((PortalSettings x) => x.OpenWorkspaceBrowser()), "Open the workspace browser to select a workspace for this portal.")
        };
    }
}
