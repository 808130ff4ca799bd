/*
 * Moves the main camera between a first-person spot and a third-person spot behind the player,
 * using the mouse wheel and a hotkey. Input changes only desiredTargetDistance. Each Update,
 * UpdateDynamicMaxZoomDistance caps that value with sphere casts against colliders tagged
 * "Teleport" and writes the result to targetDistance. MoveCameraView then eases the camera anchor
 * toward it. Once the camera passes a threshold behind the head, the avatar is shown, the
 * mouse-look pitch limit changes and the 2D animation controller is refreshed. Nothing runs in the
 * start room, without a local player, without a movement controller, or in flight mode.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class PlayerViewChanger : MonoBehaviour
{
    [SerializeField]
    private Vector3 localFirstPersonPos = new Vector3(0, 1.72f, 0);
    [SerializeField]
    private float minZoomDistance = 0.2f;
    [SerializeField]
    private float initialZoomDistance = 1.5f;
    [SerializeField]
    private float maxZoomDistance = 6.0f;
    [SerializeField]
    private float zoomSpeed = 500.0f;
    [SerializeField]
    private float moveSpeed = 8.0f;
    [SerializeField]
    private float minDistanceThreshold = 0.01f;
    [SerializeField]
    private float zoomOutPositionThreshold = -0.2f;
    [SerializeField]
    private float minNegativeXAngle = -45.0f;
    [SerializeField]
    private float collisionCheckDistance = 1.0f;
    [SerializeField]
    private float collisionSmoothSpeed = 5f;  

    [SerializeField]
    private bool debugVisualization = true;
    [SerializeField]
    private bool isZoomOut;
    /// <summary>
    /// Serialized, but UpdateDynamicMaxZoomDistance rewrites it every frame with the capped
    /// distance. An inspector value therefore matters only as the seed read in Start.
    /// </summary>
    [SerializeField]
    private float targetDistance;

    /// <summary>
    /// Smoothed cap on the zoom distance. A lower limit is taken at once and a higher one is
    /// approached gradually, so the cap can trail the real limit. It starts at 0 and eases up from
    /// there.
    /// </summary>
    private float dynamicMaxZoomDistance;
    /// <summary>
    /// Distance asked for by wheel, hotkey or SetTargetDistance; 0 means first person. AdjustZoom
    /// clamps it to 0..maxZoomDistance.
    /// </summary>
    private float desiredTargetDistance;
    /// <summary>
    /// Desired distance after the cap was applied last frame. AdjustZoom first pulls the desired
    /// distance down to it, so scrolling starts from where the camera is allowed to be.
    /// </summary>
    private float currentEnforcedDistance;

    private RPM_AvatarManager _avatarManager;
    /// <summary>
    /// Looked up in the local player's children on first use, and again whenever the cached
    /// reference is null or destroyed.
    /// </summary>
    private RPM_AvatarManager avatarManager
    {
        get
        {
            if (!_avatarManager) return _avatarManager = Spaces.Common.SpacesPlayer.LocalPlayer.GetComponentInChildren<RPM_AvatarManager>();
            return _avatarManager;
        }
    }

    private Spaces.RPM_Avatar2DAnimationController _avatar2DAnimationController;
    /// <summary>
    /// Same lazy lookup as avatarManager, for the 2D animation controller.
    /// </summary>
    private Spaces.RPM_Avatar2DAnimationController avatar2DAnimationController
    {
        get
        {
            if (!_avatar2DAnimationController) return _avatar2DAnimationController = Spaces.Common.SpacesPlayer.LocalPlayer.GetComponentInChildren<Spaces.RPM_Avatar2DAnimationController>();
            return _avatar2DAnimationController;
        }
    }

    private bool isForcedFirstPersonView = false;
    public bool IsForcedFirstPersonView
    {
        get => isForcedFirstPersonView;
        // Setting true zeroes both distances, which pulls the camera back to first person. Setting
        // false leaves the distances at 0 until the player zooms again.
        set
        {
            isForcedFirstPersonView = value;
            if (isForcedFirstPersonView)
            {
                targetDistance = 0.0f;
                desiredTargetDistance = 0.0f;
            }
        }
    }

    public static PlayerViewChanger Instance { get; private set; }

    private void OnEnable()
    {
        // The most recently enabled instance becomes Instance; nothing here clears it.
        Instance = this;
    }

    public bool IsFirstPersonView => !isZoomOut;

    private Transform cameraAnchor ;

    private Spaces.DesktopMovementModeController movementModeController;
    private Spaces.SpacesMouseLook mouseLook;

    // Start is called before the first frame update
    public void Start()
    {
        movementModeController = FindObjectOfType<Spaces.DesktopMovementModeController>();

        cameraAnchor = UnityEngine.Camera.main.transform;
        // Replaces the serialized first-person position with the camera's current local position,
        // so the camera's placement in the scene defines first person.
        localFirstPersonPos = cameraAnchor.localPosition;

        Singleton<HotkeyManager>.Instance.OnChangePlayerViewHotkeyDown += ToggleCameraZoom;
        isForcedFirstPersonView = false;

        // Seeds both derived distances from the serialized targetDistance.
        desiredTargetDistance = targetDistance;
        currentEnforcedDistance = targetDistance;
    }

    // Update is called once per frame
    private void Update()
    {
        if (Spaces.RoomController.InStartroom || Spaces.Common.SpacesPlayer.LocalPlayer == null) return;
        if (movementModeController == null || movementModeController.CurrentMode == Spaces.DesktopMovementModeController.MovementMode.Flight) return;

        // The wheel is ignored while the left button is held or the pointer is over a scrolling UI
        // list. The axis is negated, so a negative wheel value increases the distance (zooms out).
        if (!Input.GetMouseButton(0) && !IsPointerOverScrollRect())
        {
            float scrollInput = Input.GetAxis("Mouse ScrollWheel");
            if (scrollInput != 0)
            {
                AdjustZoom(-scrollInput);
            }
        }

        // The cap must be computed before the move, because MoveCameraView reads the
        // targetDistance that this call writes.
        UpdateDynamicMaxZoomDistance();
        MoveCameraView();
    }

    /// <summary>
    /// Updates dynamic maximum zoom distance based on collisions and teleport conditions.
    /// </summary>
    void UpdateDynamicMaxZoomDistance()
    {
        // This local shadows the field. It holds this frame's raw limit, while
        // this.dynamicMaxZoomDistance holds the smoothed one.
        float dynamicMaxZoomDistance = maxZoomDistance;

        // Forward view collision (player POV to forward)
        Vector3 forwardDirection = -transform.forward;
        // Point desiredTargetDistance behind the player at eye height. The cast runs from the
        // player toward it and continues collisionCheckDistance further.
        Vector3 cameraTargetPosition = transform.position + transform.up * localFirstPersonPos.y + forwardDirection * desiredTargetDistance;
        Vector3 forwardViewDirection = (cameraTargetPosition - transform.position).normalized;
        float forwardViewDistance = Vector3.Distance(transform.position, cameraTargetPosition) + collisionCheckDistance;

        Vector3 origin = transform.position;
        float sphereRadius = 0.15f;

        bool teleportDetected = false;
        if (Physics.SphereCast(origin, sphereRadius, forwardViewDirection, out RaycastHit hitInfo, forwardViewDistance))
        {
            // Only colliders tagged "Teleport" limit the zoom; other hits are only drawn. Example:
            // a hit at distance 1.0 gives a raw limit of 0.8, and any hit closer than 0.2 gives 0.
            if (hitInfo.collider.CompareTag("Teleport"))
            {
                teleportDetected = true;
                float hitDistance = hitInfo.distance;
                dynamicMaxZoomDistance = Mathf.Max(0f, hitDistance - 0.2f);

                if (debugVisualization)
                {
                    Debug.DrawLine(origin, hitInfo.point, Color.red);
                    Debug.DrawLine(hitInfo.point, origin + forwardViewDirection * forwardViewDistance, Color.yellow);
                }
            }
            else if (debugVisualization)
            {
                Debug.DrawRay(origin, forwardViewDirection * hitInfo.distance, Color.blue);
            }
        }
        if (!teleportDetected && debugVisualization)
        {
            Debug.DrawRay(origin, forwardViewDirection * forwardViewDistance, Color.green);
        }

        // Back view collision (camera path from anchor to player center)
        Vector3 cameraAnchorPosition = cameraAnchor.position;
        // The second cast runs from the parent's position to the camera anchor's current position.
        // A Teleport hit there forces the smoothed limit to -0.5, below any raw limit, so
        // targetDistance can become negative until the limit eases back up.
        Vector3 playerCenter = transform.parent.position;
        Vector3 cameraDirection = (cameraAnchorPosition - playerCenter).normalized;
        float maxCameraDistance = Vector3.Distance(cameraAnchorPosition, playerCenter);

        if (Physics.SphereCast(playerCenter, sphereRadius, cameraDirection, out RaycastHit backViewHit, maxCameraDistance))
        {
            if (backViewHit.collider.CompareTag("Teleport"))
            {
                this.dynamicMaxZoomDistance = -0.5f;

                if (debugVisualization)
                {
                    Debug.DrawLine(playerCenter, backViewHit.point, Color.magenta);
                    Debug.DrawLine(backViewHit.point, cameraAnchorPosition, new Color(1f, 0f, 1f, 0.5f));
                }
            }
            else if (debugVisualization)
            {
                Debug.DrawLine(playerCenter, cameraAnchorPosition, new Color(1f, 0.5f, 0f, 0.3f));
            }
        }
        else if (debugVisualization)
        {
            Debug.DrawLine(playerCenter, cameraAnchorPosition, new Color(1f, 0.5f, 0f, 0.3f));
        }

        // Snap down: a raw limit lower than the smoothed one replaces it immediately.
        this.dynamicMaxZoomDistance = Mathf.Min(dynamicMaxZoomDistance, this.dynamicMaxZoomDistance);

        // Ease up: if the raw limit exceeds the smoothed one by more than 0.05, the smoothed value
        // moves a fraction dt*collisionSmoothSpeed toward it. Example: smoothed 2, raw 6, dt 0.02,
        // speed 5 gives t 0.1, so the limit becomes 2.4.
        if (dynamicMaxZoomDistance > this.dynamicMaxZoomDistance + 0.05f)
        {
            this.dynamicMaxZoomDistance = Mathf.Lerp(this.dynamicMaxZoomDistance, dynamicMaxZoomDistance, Time.deltaTime * collisionSmoothSpeed);
        }

        currentEnforcedDistance = Mathf.Min(desiredTargetDistance, this.dynamicMaxZoomDistance);
        targetDistance = currentEnforcedDistance;
    }

    /// <summary>
    /// Editor gizmos redraw the same cast geometry while playing. They are drawn only with
    /// debugVisualization on and after Start has set cameraAnchor.
    /// </summary>
    void OnDrawGizmos()
    {
        if (!debugVisualization || !Application.isPlaying || cameraAnchor == null) return;

        float sphereRadius = 0.15f;

        Vector3 playerCenter = transform.parent.position;

        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(playerCenter, sphereRadius + 0.03f);

        // Gizmos for forward view collision
        Vector3 forwardDirection = -transform.forward;
        Vector3 cameraTargetPosition = transform.position + transform.up * localFirstPersonPos.y + forwardDirection * desiredTargetDistance;
        Vector3 forwardViewDirection = (cameraTargetPosition - transform.position).normalized;
        float forwardViewDistance = Vector3.Distance(transform.position, cameraTargetPosition) + collisionCheckDistance;

        Gizmos.color = Color.cyan;
        Gizmos.DrawWireSphere(transform.position, sphereRadius);
        Gizmos.DrawWireSphere(transform.position + forwardViewDirection * forwardViewDistance, sphereRadius);
        Gizmos.color = new Color(0, 1, 1, 0.3f);
        Gizmos.DrawLine(transform.position, transform.position + forwardViewDirection * forwardViewDistance);

        Vector3 cameraAnchorPosition = cameraAnchor.position;

        Gizmos.color = new Color(1f, 0.5f, 0f);
        Gizmos.DrawWireSphere(cameraAnchorPosition, sphereRadius);
        Gizmos.DrawWireSphere(playerCenter, sphereRadius);
        Gizmos.color = new Color(1f, 0.5f, 0f, 0.5f);
        Gizmos.DrawLine(cameraAnchorPosition, playerCenter);

        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(cameraAnchor.position, 0.12f);
        Gizmos.color = Color.magenta;
        Gizmos.DrawWireSphere(cameraTargetPosition, sphereRadius / 1.5f);
        Gizmos.DrawLine(transform.position, cameraTargetPosition);
    }

    /// <summary>
    /// A positive scrollInput zooms out.
    /// </summary>
    private void AdjustZoom(float scrollInput)
    {
        if (IsForcedFirstPersonView) return;

        // Pulls the desired distance down to the enforced one, so zooming in responds at once even
        // when the cap holds the camera closer.
        if (desiredTargetDistance > currentEnforcedDistance)
        {
            desiredTargetDistance = currentEnforcedDistance;
        }

        // Example: from first person (0), zooming out jumps straight to initialZoomDistance, 1.5.
        // Zooming in from between 0.2 and 1.6 snaps to first person. Otherwise each step is
        // scroll*dt*zoomSpeed, for instance 0.1*0.02*500 = 1.0.
        if (desiredTargetDistance < minZoomDistance && scrollInput > 0)
        {
            desiredTargetDistance = initialZoomDistance;
        }
        else if (desiredTargetDistance > minZoomDistance && desiredTargetDistance < initialZoomDistance + 0.1f && scrollInput < 0)
        {
            desiredTargetDistance = 0;
        }
        else
        {
            desiredTargetDistance += scrollInput * Time.deltaTime * zoomSpeed;
        }

        desiredTargetDistance = Mathf.Clamp(desiredTargetDistance, 0f, maxZoomDistance);
    }

    private void MoveCameraView()
    {
        var currentPos = cameraAnchor.localPosition;
        // Gap between the anchor's local z and -targetDistance. Within minDistanceThreshold the
        // camera is left alone and none of the updates below run.
        var dist = Mathf.Abs(currentPos.z + targetDistance);

        if (dist > minDistanceThreshold)
        {
            // The lerp fraction is moveSpeed*dt*(0.1 - z)/gap. Example: z -1, target 3, dt 0.02
            // gives a gap of 2 and a fraction of 8*0.02*1.1/2 = 0.088. A shrinking gap raises the
            // fraction, and Vector3.Lerp clamps it at 1.
            cameraAnchor.localPosition = Vector3.Lerp(currentPos, localFirstPersonPos + Vector3.back * targetDistance, 1 / dist * Time.deltaTime * moveSpeed * (-cameraAnchor.localPosition.z + 0.1f));
            // Zoomed out means the anchor sits more than 0.2 behind its local origin.
            isZoomOut = cameraAnchor.localPosition.z < zoomOutPositionThreshold;

            // The avatar model is shown only when zoomed out.
            UpdateAvatarVisuals(isZoomOut);
            UpdateCameraParams();
            avatar2DAnimationController.SetAvatarMode();
        }
    }

    public void ToggleCameraZoom()
    {
        if (Spaces.Common.SpacesPlayer.LocalPlayer)
        {
            if (IsForcedFirstPersonView) return;

            if (movementModeController == null || movementModeController.CurrentMode == Spaces.DesktopMovementModeController.MovementMode.Flight) return;

            desiredTargetDistance = desiredTargetDistance < minZoomDistance ? initialZoomDistance : 0;
        }
    }

    private void UpdateCameraParams()
    {
        // Taken from SpacesDesktopPlayerController on the parent or one of its ancestors, and
        // cached after the first successful lookup.
        if (mouseLook == null)
            mouseLook = transform.parent.GetComponentInParent<Spaces.SpacesDesktopPlayerController>().m_MouseLook;

        if (mouseLook == null)
        {
            Debug.LogError("Failed to get SpacesMouseLook component in parent object!");
            return;
        }

        // Zoomed out, looking down is limited to minNegativeXAngle and a steeper current pitch is
        // clamped to it (Euler angles read 0..360, so the pitch is taken as -180..180); first
        // person allows the full -90.
        if (isZoomOut)
        {
            if (Mathf.DeltaAngle(0f, transform.parent.localEulerAngles.x) < minNegativeXAngle)
                transform.parent.localEulerAngles = new Vector3(minNegativeXAngle, transform.parent.localEulerAngles.y, transform.parent.localEulerAngles.z);

            mouseLook.MinimumX = minNegativeXAngle;
            return;
        }

        mouseLook.MinimumX = -90;
    }

    public void UpdateAvatarVisuals(bool show)
    {
        if (avatarManager != null)
        {
            avatarManager.ShowAvatar(show);
        }
    }

    /// <summary>
    /// Sets both distances. The next Update still caps targetDistance by the smoothed limit.
    /// </summary>
    public void SetTargetDistance(float distance)
    {
        targetDistance = distance;
        desiredTargetDistance = distance;
    }        

    /// <summary>
    /// Raycasts all UI raycasters at the mouse position. Returns true if any hit object, or one of
    /// its ancestors, has a ScrollRect. Returns false with no EventSystem or no hits.
    /// </summary>
    public static bool IsPointerOverScrollRect()
    {
        PointerEventData pointerEventData = new PointerEventData(EventSystem.current)
        {
            position = Input.mousePosition
        };

        List<RaycastResult> results = new List<RaycastResult>();
        if (EventSystem.current != null)
            EventSystem.current.RaycastAll(pointerEventData, results);
        else
            return false;

        foreach (var result in results)
        {
            if (result.gameObject.GetComponentInParent<ScrollRect>() != null)
            {
                return true;
            }
        }

        return false;
    }
}
