/*
 * OpenLink behaviour for VRButton objects, adding an icon sprite and a 3D TextMeshPro label.
 */
using UnityEngine;
using UnityEngine.UI;
using Pritatec;
using TMPro;

namespace Melritec.Spaces
{
    [RequireComponent(typeof(VRButton))]
    public class VRLinkButton : OpenLink
    {
        public Sprite icon;
        public TextMeshPro label;
    }
}
