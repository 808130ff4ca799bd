/*
 * Records the colors of the materials on child renderers when the component wakes, skipping sprite
 * renderers and TextMeshPro text, and lets one color be applied to all of them through the color
 * property. Setting color first passes the value to the WorkspaceObject through SetColor and then
 * writes it into every recorded material. On destroy it applies the first recorded original color,
 * restores each material's own original color, and tells the WorkspaceObject the property is gone.
 * A descriptor class exposes the color as a single "Color" field in the RTEditor inspector.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Battlehub.RTEditor;
using UnityEngine.Events;
using TMPro;
using Battlehub.Utils;

/// <summary>
/// Add to an object, to make it selectable/modifiable via the Spaces Editors UI
/// </summary>
[RequireComponent(typeof(WorkspaceObject))]
[DisallowMultipleComponent]
public class SpacesColorProperty : MonoBehaviour
{
    [System.Serializable]
    public class MaterialColor
    {
        public Renderer renderer;
        public int materialIndex;
        public Material materialInstance;
        public Color originalColor;
    }

    /// <summary>
    /// Filled once in Awake, in renderer order and then material slot order, so entry 0 is the
    /// first material of the first renderer that is not skipped.
    /// </summary>
    private List<MaterialColor> originalMaterialColors = new List<MaterialColor>();
    private Color _color;
    public Color color
    {
        get { return _color; }
        set
        {
            _color = value;
            NotifyColorChanged();
            UpdateMaterials();
        }
    }
    public Color mainOriginalColor
    {
        get
        {
            // With nothing recorded, for example an object with only sprite renderers, white is
            // returned.
            if (originalMaterialColors.Count > 0)
            {
                return originalMaterialColors[0].originalColor;
            }
            else
            {
                return Color.white;
            }
        }
    }

    // Awake is called when the script instance is being loaded.
    void Awake()
    {
        SaveOriginalColors();
        GetComponent<WorkspaceObject>().OnColorPropertyAdded(this);
    }

    // OnDestroy is called when the MonoBehaviour will be destroyed.
    void OnDestroy()
    {
        // The order matters: the setter pushes the main original color to the WorkspaceObject and
        // all materials, then the reset gives each material its own original back; swapped, a
        // multi-colored object would end up in one color.
        color = mainOriginalColor;
        ResetToOriginalColors();

        GetComponent<WorkspaceObject>().OnColorPropertyRemoved();
    }

    void SaveOriginalColors()
    {
        Renderer[] renderers = GetComponentsInChildren<Renderer>();
        foreach (Renderer renderer in renderers)
        {
            if (renderer is SpriteRenderer || renderer.GetComponent<TextMeshPro>() != null)
            {
                continue;
            }
            // Reading renderer.materials gives this renderer its own material instances, so later
            // color changes do not spread to other objects sharing the asset.
            Material[] materials = renderer.materials;

            for (int i = 0; i < materials.Length; i++)
            {
                Material material = materials[i];
                // A material already recorded is skipped, so it is kept once, with the renderer
                // and slot where it was first found.
                if (!originalMaterialColors.Exists(m => m.materialInstance == material))
                {
                    MaterialColor color = new MaterialColor
                    {
                        renderer = renderer,
                        materialIndex = i,
                        materialInstance = material,
                        originalColor = material.color
                    };
                    originalMaterialColors.Add(color);
                }
            }
        }
    }

    public void ResetToOriginalColors()
    {
        foreach (MaterialColor matColor in originalMaterialColors)
        {
            // Entries whose material has since been destroyed compare equal to null in Unity and
            // are passed over.
            if (matColor.materialInstance != null)
            {
                matColor.materialInstance.color = matColor.originalColor;
            }
        }
    }

    // Passes the current color on to the WorkspaceObject
    public void NotifyColorChanged()
    {
        // Reads the color getter, so it sends the value the setter has just stored.
        GetComponent<WorkspaceObject>().SetColor(color);
    }

    public void UpdateMaterials()
    {
        foreach (MaterialColor matColor in originalMaterialColors)
        {
            // Every recorded material gets the same color, whatever its original color was.
            if (matColor.materialInstance != null)
            {
                matColor.materialInstance.color = color;
            }
        }
    }
}

#region RTEditor
/// Exposes the color property to the RTEditor inspector
/// Ref: RTEditor\Code\ComponentEditorDefaultDescriptors.cs
/// 1. Define the editor class, inheriting from the above
/// 2. Implement the drawer interface
/// 3. Return fillable list

public class SpacesColorPropertyDescriptor : ComponentDescriptorBase<SpacesColorProperty>
{
    /// <summary>
    /// Binds the inspector field to the color property of the edited components, so an edit goes
    /// through the setter and reaches both the WorkspaceObject and the materials.
    /// </summary>
    public override PropertyDescriptor[] GetProperties(ComponentEditor editor, object converter)
    {
        return new PropertyDescriptor[]
        {
            new PropertyDescriptor("Color",
                editor.Components,
                Strong.MemberInfo((SpacesColorProperty x) => x.color)
            )
        };
    }
}
#endregion
