/*
 * Holds the inspector settings for a button that opens a web page: its display type, the target
 * URL, the label text, background and label colours, and switches that hide the background or the
 * label. The class defines no behaviour of its own.
 */
using UnityEngine;

namespace Melritec.Spaces
{
	public class LinkButton : MonoBehaviour
	{
        [Tooltip("Darstellung des Buttons als World- oder UI-Element. Bitte wählen Sie das passende Prefab, damit die Vorschau dazu passt.")]
        public ButtonType type;

        [Tooltip("Geben sie hier an, welche Internetseite der Knopf öffnen soll.")]
        [Space(20)]
        [Space]
        public string url;
        [Tooltip("Dies ist die Beschriftung der Schaltfläche.")]
        [Space]
        public string label;

        [Space]
        [Tooltip("Deaktivieren Sie diese Eigenschaft, um die eigentliche Schaltfläche unsichtbar zu machen.")]
        public bool useBackground = true;
        [Tooltip("Dies ist die Farbe der Schaltfläche.")]
        public Color backgroundColor = new Color(0.20392157f, 0.28627452f, 0.6039216f);
        [Tooltip("Deaktivieren sie diese Eigenschaft, um die Beschriftung auszublenden.")]
        public bool useLabel = true;
        [Tooltip("Dies ist die Farbe der Beschriftung")]
        public Color labelColor = Color.white;

        /// <summary>Wählen Sie hier, ob sie einen dreidimensionalen Knopf in der Welt oder einen zweidimensionalen Knopf auf einer Fläche erstellen wollen.</summary>
        public enum ButtonType
        {
            _2D = 0,
            _3D = 1,
            /// <summary>
            /// VR has the same underlying value 1 as _3D. Choosing either one stores the same
            /// value, and a check against _3D also matches VR.
            /// </summary>
            VR = 1
        }
    }
}
