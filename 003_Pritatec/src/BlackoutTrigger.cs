/*
 * Blacks out a fade material while this object's sphere trigger overlaps a collider on the chosen
 * layers, and makes it more opaque the closer this object's position gets to that collider. On
 * each physics step of overlap, the distance to the collider's nearest point sets the alpha and
 * whether the fade renderer is shown. Start and leaving the collider both clear the fade and hide
 * the renderer.
 */
using UnityEngine;

namespace Pritatec
{

    [RequireComponent(typeof(SphereCollider))]
    public class BlackoutTrigger : MonoBehaviour
    {
        [Tooltip("Starting to fade when player is this distance away of measureCollider.")] public float distanceToBlack = 0.1f;
        public Material fadeMaterial = null;
        public Renderer fadeRenderer = null;
        public float minimumDistance = 0.05f;

        public LayerMask layerMask = new LayerMask();
        private float fadeFactor = 0;
        private Vector3 point = new Vector3();
        private float distPlayerToCollider = 0;

        private void Start()
        {
            FadeIn();
        }

        private void OnTriggerStay(Collider other)
        {
            if (layerMask != (layerMask | (1 << other.gameObject.layer)))
            {
                return;
            }

            if (isActiveAndEnabled)
            {
                float alphaTransparency = CalculateFadeFactor(other);
                // Opacity is 1 minus the factor, so the view is fully black within minimumDistance
                // of the collider or inside it. It turns fully clear once the gap reaches
                // minimumDistance + distanceToBlack, which also disables the renderer.
                this.fadeMaterial.color = new Color(0, 0, 0, 1 - alphaTransparency);
                if (fadeRenderer != null)
                {
                    fadeRenderer.enabled = (alphaTransparency < 1);
                }
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (layerMask != (layerMask | (1 << other.gameObject.layer)))
            {
                return;
            }
            FadeIn();
        }

        private float CalculateFadeFactor(Collider col)
        {
            point = Physics.ClosestPoint(transform.position, col, col.transform.position, col.transform.rotation);
            distPlayerToCollider = Vector3.Distance(point, transform.position);
            if (distPlayerToCollider > minimumDistance)
            {
                // With the defaults, a gap of 0.1 gives (0.1 - 0.05) / 0.1 = 0.5, which is alpha
                // 0.5. A position inside the collider measures 0.
                fadeFactor = (distPlayerToCollider - minimumDistance) / (distanceToBlack);
            }
            else
            {
                fadeFactor = 0;
            }
            return Mathf.Clamp01(fadeFactor);
        }

        private void FadeIn()
        {
            fadeMaterial.color = new Color(0, 0, 0, 0);
            if (fadeRenderer != null)
            {
                fadeRenderer.enabled = false;
            }
        }
    }
}
