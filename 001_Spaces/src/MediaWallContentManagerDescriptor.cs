/*
 * Tells the runtime editor which MediaWallContentManager members its inspector shows: the
 * activation radius and the media item list as editable properties, and the content browser and
 * clear-all actions as method entries. Each entry binds through a lambda expression, so inspector
 * edits go through the manager's property setters and the debounced update they schedule.
 */
using Battlehub.RTEditor;
using Battlehub.Utils;

public class MediaWallContentManagerDescriptor : ComponentDescriptorBase<MediaWallContentManager>
{
    public override PropertyDescriptor[] GetProperties(ComponentEditor editor, object converter)
    {
        return new[]
        {
            new PropertyDescriptor("Activation Radius", editor.Components, Battlehub.Utils.Strong.MemberInfo((MediaWallContentManager x) => x.ActivationRadius), "Distance at which media content becomes active."),
            new PropertyDescriptor("Media Items", editor.Components, Battlehub.Utils.Strong.PropertyInfo((MediaWallContentManager x) => x.MediaItemsDisplay), "List of media items. Display Name is read-only. URL is optional website link (must start with https://, http://, or www.)."),
            new PropertyDescriptor("Open Content Browser", editor.Components, Battlehub.Utils.Strong.MethodInfo((MediaWallContentManager x) => x.OpenContentBrowser()), "Open the content browser to select images for the media wall."),
            new PropertyDescriptor("Remove All Content", editor.Components, Battlehub.Utils.Strong.MethodInfo((MediaWallContentManager x) => x.ResetMediaList()), "Clear all media items from the media wall.")
        };
    }
}
