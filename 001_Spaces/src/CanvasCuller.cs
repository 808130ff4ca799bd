/*
 * After each room load, collects world-space canvases, including inactive ones. A looping
 * coroutine then enables those within cullDistance of the main camera and disables the rest.
 * Turning distanceCullingEnabled off re-enables every tracked canvas once, and turning it back on
 * resumes culling on the next pass. Awake subscribes to the RoomController's load event, so one
 * must exist in the scene then.
 */
using System.Collections;
using System.Collections.Generic;
using Spaces;
using UnityEngine;

public class CanvasCuller : MonoBehaviour
{
    public float cullDistance = 50f;
    public float distanceUpdateInterval = 0.5f;
    public float visibilityUpdateInterval = 0.05f;
    public float viewportMargin = 0.2f;
    public bool distanceCullingEnabled = true;

    private Camera mainCamera;
    private RoomController roomController;
    private List<Canvas> allCanvases = new List<Canvas>();
    private List<Canvas> canvasesWithinDistance = new List<Canvas>();
    private bool previousDistanceCullingEnabled;

    void Awake()
    {
        mainCamera = Camera.main;
        roomController = FindObjectOfType<RoomController>();
        roomController.OnRoomLoaded += OnRoomLoaded;
        previousDistanceCullingEnabled = distanceCullingEnabled;
    }

    void OnDestroy()
    {
        roomController.OnRoomLoaded -= OnRoomLoaded;
    }

    private void OnRoomLoaded(string roomName)
    {
        StartCoroutine(GetAllCanvases());
    }

    IEnumerator GetAllCanvases()
    {
        // Defers the search by one frame, so objects set up later in the load frame can be found.
        yield return null;

        // The true argument includes inactive objects.
        Canvas[] canvases = FindObjectsOfType<Canvas>(true);
        foreach (var c in canvases)
        {
            if (c.renderMode == RenderMode.WorldSpace)
            {
                // Add the worldspace canvases to the list of all canvases
                allCanvases.Add(c);
            }
        }

        StartCoroutine(CheckCanvasDistances());
    }

    IEnumerator CheckCanvasDistances()
    {
        while (true)
        {
            // Check if the feature has been turned on or off
            if (distanceCullingEnabled != previousDistanceCullingEnabled)
            {
                previousDistanceCullingEnabled = distanceCullingEnabled;
                if (!distanceCullingEnabled)
                {
                    EnableAllCanvases();
                }
            }

            if (!distanceCullingEnabled)
            {
                // While disabled, the flag is still polled at the distance interval, so
                // re-enabling takes effect within one interval.
                yield return new WaitForSeconds(distanceUpdateInterval);
                continue;
            }

            canvasesWithinDistance.Clear();

            // Without a camera no distance can be measured. It looks the camera up again and
            // retries after one second.
            if (mainCamera == null)
            {
                mainCamera = Camera.main;
                yield return new WaitForSeconds(1f);
                continue;
            }

            foreach (var c in allCanvases)
            {
                // Skip null or destroyed references
                if (c == null)
                {
                    continue;
                }

                if (CheckDistance(c.transform.position))
                {
                    canvasesWithinDistance.Add(c);
                    // Only the Canvas component is toggled; the GameObject and its children stay
                    // active.
                    c.enabled = true;
                }
                else
                {
                    c.enabled = false;
                }
            }
            yield return new WaitForSeconds(distanceUpdateInterval);
        }
    }

    void EnableAllCanvases()
    {
        foreach (var c in allCanvases)
        {
            // Skip null or destroyed references
            if (c != null)
            {
                c.enabled = true;
            }
        }
    }

    bool CheckDistance(Vector3 position)
    {
        // Compares squared lengths to avoid a square root. A cullDistance of 50 means squared
        // distances up to 2500 pass.
        float sqrDistance = (position - mainCamera.transform.position).sqrMagnitude;
        return sqrDistance <= cullDistance * cullDistance;
    }
}
