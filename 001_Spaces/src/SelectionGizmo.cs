/*
 * Extends the bounds gizmo with the geometry of the box's handles. Awake runs the base steps
 * first, so the collider and hidden cube already exist. It then computes world-space corners, edge
 * midpoints, face centers and face normals into BoundTransforms, and builds an empty container
 * holding Sides, Edges and Corners groups. CreateTransformHandle places one hidden, tinted trigger
 * primitive at a given point and direction.
 */
using Battlehub.UIControls;
using UnityEngine;

public class SelectionGizmo : BoundsGizmo {

    [SerializeField]
    private float positionHandleScale = .1f;
    [SerializeField]
    private float rotationHandleScale = .1f;
    [SerializeField]
    private float scaleHandleScale = .1f;
    public BoundTransforms bound;

    protected override void Awake() {
        // Must come first: CalcPositons reads boxCollider and boundingBox, which the base Init and
        // CreateBox set.
        base.Awake();

        CalcPositons();
        CreateTransformHandles();

    }

    private void CalcPositons() {

        // The collider's own local box; BoundTransforms passes its points through the collider
        // transform's TransformPoint into world space.
        Bounds bounds = new Bounds(boxCollider.center, boxCollider.size);


        // Extents are half the size, e.g. size (2,1,1) gives extents (1,0.5,0.5), so the corners
        // sit at x ±1 from the center.
        Vector3 center = bounds.center;
        Vector3 extents = bounds.extents;

        bound = new BoundTransforms(
            center, 
            extents, 
            boxCollider.transform, 
            this.boundingBox
            );

    }

    private void CreateTransformHandles() {
        // Only empty group objects are created here; this method adds no handles to them.
        Transform boundingContainer = new GameObject("BoundTransforms").transform;

        boundingContainer.transform.parent = transform;

        new GameObject("Sides").transform.parent = boundingContainer;
        new GameObject("Edges").transform.parent = boundingContainer;
        new GameObject("Corners").transform.parent = boundingContainer;
    }

    private void CreateTransformHandle(int i, Transform parent, PrimitiveType primType, string _namePrefix, float scale, Vector3[] transformArray, Vector3[] orientationArray, Color color, System.Type handleType) {
        GameObject handleGO = GameObject.CreatePrimitive(primType);

        handleGO.transform.name = $"{_namePrefix}{i}";

        handleGO.transform.parent = parent;
        handleGO.transform.position = transformArray[i];
        // With no orientation array, up is assigned to itself and stays as the primitive was
        // created.
        handleGO.transform.up = orientationArray != null ? orientationArray[i] : handleGO.transform.up;

        handleGO.transform.localScale = Vector3.one * scale;

        //component initializations
        handleGO.gameObject.GetComponentInChildren<MeshRenderer>().material.color = color;
        // The collider is made a trigger, so the handle does not physically block other colliders.
        handleGO.gameObject.GetComponent<Collider>().isTrigger = true;

        handleGO.SetActive(false);
    }




}

/// <summary>
/// Holds world-space points built from a local box. The naming puts front at -z, top at +y and left
/// at -x.
/// </summary>
[System.Serializable]
public class BoundTransforms {
    public Vector3[] Corners;
    public Vector3[] Edges;
    public Vector3[] Sides;
    public Vector3[] SideOrientations;

    public BoundTransforms(Vector3 center, Vector3 extents, Transform transform, GameObject boundingBox) {
        //CORNERS
        Vector3 frontTopLeftCorner = new Vector3(center.x - extents.x, center.y + extents.y, center.z - extents.z);
        Vector3 frontTopRightCorner = new Vector3(center.x + extents.x, center.y + extents.y, center.z - extents.z);
        Vector3 frontBottomLeftCorner = new Vector3(center.x - extents.x, center.y - extents.y, center.z - extents.z);
        Vector3 frontBottomRightCorner = new Vector3(center.x + extents.x, center.y - extents.y, center.z - extents.z);

        Vector3 backTopLeftCorner = new Vector3(center.x - extents.x, center.y + extents.y, center.z + extents.z);
        Vector3 backTopRightCorner = new Vector3(center.x + extents.x, center.y + extents.y, center.z + extents.z);
        Vector3 backBottomLeftCorner = new Vector3(center.x - extents.x, center.y - extents.y, center.z + extents.z);
        Vector3 backBottomRightCorner = new Vector3(center.x + extents.x, center.y - extents.y, center.z + extents.z);

        // TransformPoint applies the collider transform's position, rotation and scale, so the
        // world corners follow the object.
        frontTopLeftCorner = transform.TransformPoint(frontTopLeftCorner);
        frontTopRightCorner = transform.TransformPoint(frontTopRightCorner);
        frontBottomLeftCorner = transform.TransformPoint(frontBottomLeftCorner);
        frontBottomRightCorner = transform.TransformPoint(frontBottomRightCorner);

        backTopLeftCorner = transform.TransformPoint(backTopLeftCorner);
        backTopRightCorner = transform.TransformPoint(backTopRightCorner);
        backBottomLeftCorner = transform.TransformPoint(backBottomLeftCorner);
        backBottomRightCorner = transform.TransformPoint(backBottomRightCorner);

        // Order: the front face top-left, top-right, bottom-left, bottom-right, then the back face
        // in the same order.
        Corners = new Vector3[8] { frontTopLeftCorner, frontTopRightCorner, frontBottomLeftCorner, frontBottomRightCorner, backTopLeftCorner, backTopRightCorner, backBottomLeftCorner, backBottomRightCorner };

        //EDGES
        Vector3 frontUpEdge = (frontTopLeftCorner + frontTopRightCorner) / 2;
        Vector3 frontDownEdge = (frontBottomLeftCorner + frontBottomRightCorner) / 2;
        Vector3 frontLeftEdge = (frontBottomLeftCorner + frontTopLeftCorner) / 2;
        Vector3 frontRightEdge = (frontBottomRightCorner + frontTopRightCorner) / 2;

        Vector3 topLeftEdge = (frontTopLeftCorner + backTopLeftCorner) / 2;
        Vector3 topRightEdge = (frontTopRightCorner + backTopRightCorner) / 2;

        Vector3 backLeftEdge = (backTopLeftCorner + backBottomLeftCorner) / 2;
        Vector3 backRightEdge = (backTopRightCorner + backBottomRightCorner) / 2;
        Vector3 backUpEdge = (backTopLeftCorner + backTopRightCorner) / 2;
        Vector3 backDownEdge = (backBottomLeftCorner + backBottomRightCorner) / 2;

        Vector3 bottomLeftEdge = (frontBottomLeftCorner + backBottomLeftCorner) / 2;
        Vector3 bottomRightEdge = (frontBottomRightCorner + backBottomRightCorner) / 2;

        // Holds twelve midpoints. Averaging world points equals transforming the local midpoint,
        // because TransformPoint is affine. The array order is front four, top two, bottom two,
        // then back four, which differs from the declaration order.
        Edges = new Vector3[12] { frontUpEdge, frontDownEdge, frontLeftEdge, frontRightEdge, topLeftEdge, topRightEdge, bottomLeftEdge, bottomRightEdge, backUpEdge, backDownEdge, backLeftEdge, backRightEdge };

        //SIDES
        Vector3 topSide = (frontTopLeftCorner + backTopRightCorner) / 2;
        Vector3 bottomSide = (frontBottomLeftCorner + backBottomRightCorner) / 2;
        Vector3 leftSide = (frontTopLeftCorner + backBottomLeftCorner) / 2;
        Vector3 rightSide = (frontTopRightCorner + backBottomRightCorner) / 2;
        Vector3 frontSide = (frontTopLeftCorner + frontBottomRightCorner) / 2;
        Vector3 backSide = (backTopLeftCorner + backBottomRightCorner) / 2;

        // Each face center is the midpoint of two diagonally opposite corners on that face, e.g.
        // top uses front-top-left and back-top-right, both at +y.
        Sides = new Vector3[] { topSide, bottomSide, leftSide, rightSide, frontSide, backSide };

        //SIDE ORIENTATIONS
        Vector3 topSideOrientation = boundingBox.transform.up;
        Vector3 bottomSideOrientation = -boundingBox.transform.up;
        Vector3 leftSideOrientation = -boundingBox.transform.right;
        Vector3 rightSideOrientation = boundingBox.transform.right;
        Vector3 frontSideOrientation = -boundingBox.transform.forward;
        Vector3 backSideOrientation = boundingBox.transform.forward;

        // Normals come from the cube's axes in the same order as Sides, so SideOrientations[i]
        // points out of Sides[i]. Front is -forward, matching front at -z. The cube copied the
        // collider transform's rotation in CreateBox, so its axes line up with the box.
        SideOrientations = new Vector3[] { topSideOrientation, bottomSideOrientation, leftSideOrientation, rightSideOrientation, frontSideOrientation, backSideOrientation };
    }
}
