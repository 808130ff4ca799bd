/*
 * Declares a component with no members, marked to run in edit mode.
 */
using Spaces;
using UnityEngine;
using Spaces.Common;
using Pritatec;
using UnityEngine.Rendering;

[ExecuteInEditMode]
public class IconMaker : MonoBehaviour
{
    
}
