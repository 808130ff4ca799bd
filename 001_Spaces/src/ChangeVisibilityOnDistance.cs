using UnityEngine;

// Changes the visibility (opacity) of the VR hand based on distance to avatar hand.
public class ChangeVisibilityOnDistance : MonoBehaviour
{
    public Transform vrHand;
    public Transform avatarHand;
    private SkinnedMeshRenderer vrHandRenderer;
    private Material fadeMaterialVRHand;
    private float minHideDistance = 0.15f; // Below this distance, the hand is hidden completely
    private float maxVisibleDistance = 0.5f; // Beyond this distance the hand is fully visible
    private float currentDistance;

    void Start()
    {
        Setup();
    }

    void Update()
    {
        UpdateVisibility();
    }

    private void Setup()
    {
        vrHandRenderer = vrHand.GetComponentInChildren<SkinnedMeshRenderer>();
        // A private copy of the material, so fading this hand does not change others using the
        // same material.
        fadeMaterialVRHand = new Material(vrHandRenderer.material);
        vrHandRenderer.material = fadeMaterialVRHand;
    }

    private void UpdateVisibility()
    {
        currentDistance = Vector3.Distance(vrHand.position, avatarHand.position);
        // At or inside 0.15 the hand is fully transparent.
        if (currentDistance - minHideDistance <= 0 )
        {
            fadeMaterialVRHand.color = new Color(1, 1, 1, 0);
            return;
        }
        // Alpha rises linearly from 0 at 0.15 to 1 at 0.5. At 0.325 the alpha is 0.5. The RGB is
        // forced to white each frame.
        fadeMaterialVRHand.color = new Color(1, 1, 1, Mathf.Clamp01((currentDistance - minHideDistance) / (maxVisibleDistance - minHideDistance)));
    }
}
