/*
 * Builds a hidden cube that matches a box collider on the object's mesh, and shows it only while
 * the object's ModifiableObject allows changes. Awake first finds or adds the collider, then
 * builds the cube from it, then hides it. Subclasses override these virtual steps and read the
 * protected boxCollider and boundingBox fields they leave behind.
 */
using Melritec.Spaces;
using UnityEngine;

[RequireComponent(typeof(ModifiableObject))]
public class BoundsGizmo : MonoBehaviour {
    protected GameObject boundingBox;
    protected BoxCollider boxCollider;
    [SerializeField]
    protected string _name;

    public Material material;
    public Color color;


    protected virtual void Awake() {

        Init();

        CreateBox();

        ToggleBox(false);
    }

    protected virtual void Start() {

    }


    protected virtual void OnDestroy() {

    }

    protected virtual void Init() {
        // The first Renderer on this object or its children decides where the collider lives. An
        // added collider is made a trigger; an existing one is reused unchanged.
        Renderer meshRenderer = gameObject.GetComponentInChildren<Renderer>();

        if (meshRenderer.gameObject.GetComponent<BoxCollider>() == null) {
            boxCollider = meshRenderer.gameObject.AddComponent<BoxCollider>();
            boxCollider.isTrigger = true;
        } else {
            boxCollider = meshRenderer.gameObject.GetComponent<BoxCollider>();
        }
    }
    protected virtual void CreateBox() {

        //create bounding visual
        boundingBox = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The cube primitive's own collider is removed, so the visual adds no second collider
        // beside the one found in Init.
        Destroy(boundingBox.gameObject.GetComponent<BoxCollider>());

        boundingBox.name = _name;

        //Set transform and orientation
        boundingBox.transform.parent = boxCollider.transform.parent;
        boundingBox.transform.position = boxCollider.transform.position;
        boundingBox.transform.rotation = boxCollider.transform.rotation;
        // The size mirrors the collider, e.g. size (1,2,1) on an object with local scale (2,1,1)
        // gives a cube of scale (2,2,1) under the same parent.
        boundingBox.transform.localScale = new Vector3(
            boxCollider.size.x * boxCollider.transform.localScale.x,
            boxCollider.size.y * boxCollider.transform.localScale.y,
            boxCollider.size.z * boxCollider.transform.localScale.z
            );
        
        boundingBox.SetActive(false);

        // Color is applied only together with a material; without one the cube keeps the
        // primitive's default material and color.
        if (material != null) {
            boundingBox.GetComponent<MeshRenderer>().material = material;
            boundingBox.GetComponent<MeshRenderer>().material.color = color;
        }
    }

    public virtual void ToggleBox(bool state) {

        // Only showing needs a modifiable object; hiding always goes through.
        if (state && !GetComponent<ModifiableObject>().isModifiable)
            return;

        if(boundingBox != null) 
            boundingBox.SetActive(state);
        else
            Debug.Log("No selection box found to toggle.");
    }

    public void SetHovered() { }
    public void SetSelected() { }
}
