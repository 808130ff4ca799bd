/*
 * Once the runtime editor exists, sets the resolved settings component's UI scale to Scale, which
 * defaults to 2.
 */
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using UnityEngine;

public class UIScaleOverride : EditorExtension {
    [SerializeField]
    private float Scale = 2f;
    protected override void OnEditorExist() {
        IOC.Resolve<ISettingsComponent>().UIScale = Scale;
    }
}
