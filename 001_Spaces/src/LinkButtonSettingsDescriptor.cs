/*
 * Describes LinkButtonSettings to the runtime editor's inspector: two editable fields bound to
 * ButtonText and LinkUrl, and an entry bound to the OpenLink method. Edits made there go through
 * the property setters, so URL correction and the refresh of the button text and link apply to
 * them.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using Battlehub.RTCommon;
using Battlehub.RTEditor;
using Battlehub.Utils;
using UnityEngine;
using static Battlehub.RTEditor.ComponentEditor;
using static Battlehub.RTEditor.PropertyDescriptor;

public class LinkButtonSettingsDescriptor : ComponentDescriptorBase<LinkButtonSettings>
{
  public override PropertyDescriptor[] GetProperties(ComponentEditor editor, System.Object converter)
  {
    // Strong resolves the members from lambda expressions, so a rename that breaks them fails to
    // compile instead of failing at runtime.
    PropertyInfo buttonTextProperty = Strong.PropertyInfo((LinkButtonSettings x) => x.ButtonText);
    PropertyInfo linkUrlProperty = Strong.PropertyInfo((LinkButtonSettings x) => x.LinkUrl);
    MethodInfo openLinkMethod = Strong.MethodInfo((LinkButtonSettings x) => x.OpenLink());

    return new PropertyDescriptor[]
    {
            // Text and URL properties
            new PropertyDescriptor("Button Text", editor.Components, buttonTextProperty, "The text displayed on the button."),
            new PropertyDescriptor("Link URL", editor.Components, linkUrlProperty, "The URL that will open when the button is clicked."),

            // Button to open the link in browser
            new PropertyDescriptor("Open Link", editor.Components, openLinkMethod, "Click to test the link and open it in the default browser.")
    };
  }
}
