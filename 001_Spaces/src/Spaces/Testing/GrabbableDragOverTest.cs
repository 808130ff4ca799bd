/*
 * Test target for dragging grabbables over an object. It tints its child mesh white when idle,
 * blue while a grabbable hovers over it and green when one is released over it. On release it also
 * places the grabbable 0.2 units above its own position and clears the grabbable's rigidbody
 * velocities.
 */
using UnityEngine;
using Pritatec;
namespace Spaces.Testing
{
    public class GrabbableDragOverTest : MonoBehaviour, IGrabbableDragOverHandler
    {
        private MaterialPropertyBlock mpb;
        private MeshRenderer renderer;
        
        private void Awake()
        {
            // One property block is reused and reapplied on every change, so no separate material
            // instance is created for the tint.
            mpb = new MaterialPropertyBlock();
            renderer = GetComponentInChildren<MeshRenderer>();
        }

        void Start()
        {
            // Both _Color and _BaseColor are set so the tint shows whether the shader uses the
            // built-in name or the render-pipeline name.
            mpb.SetColor("_Color", Color.white);
            mpb.SetColor("_BaseColor", Color.white);
            renderer.SetPropertyBlock(mpb);
        }

        public void OnGrabbableHoverEnter(SYLERIX_Controller controller, Grabbable grabbable)
        {
            mpb.SetColor("_Color", Color.blue);
            mpb.SetColor("_BaseColor", Color.blue);
            renderer.SetPropertyBlock(mpb);
        }

        public void OnGrabbableHoverExit(SYLERIX_Controller controller, Grabbable grabbable)
        {
            mpb.SetColor("_Color", Color.white);
            mpb.SetColor("_BaseColor", Color.white);
            renderer.SetPropertyBlock(mpb);
        }

        public void OnGrabbableHoverRelease(SYLERIX_Controller controller, Grabbable grabbable)
        {
            mpb.SetColor("_Color", Color.green);
            mpb.SetColor("_BaseColor", Color.green);
            renderer.SetPropertyBlock(mpb);

            // Test teleport.
            grabbable.transform.position = transform.position + Vector3.up * 0.2f;
            grabbable.connectedRigidbody.velocity = Vector3.zero;
            grabbable.connectedRigidbody.angularVelocity = Vector3.zero;
        }
    }
}
