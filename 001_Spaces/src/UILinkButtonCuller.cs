using Melritec.Spaces;
using Spaces;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Deactivates link buttons that are beyond cullDistance from the camera or outside its viewport
/// plus a margin.
/// </summary>
public class UILinkButtonCuller : MonoBehaviour
{
    public float cullDistance = 50.0f;
    public float distanceUpdateInterval = 0.5f;
    public float visibilityUpdateInterval = 0.05f;
    public float viewportMargin = 0.2f;

    private List<GameObject> allUIButtons = new List<GameObject>();
    private List<GameObject> linkButtonsWithinDistance = new List<GameObject>();
    private Camera mainCamera;

    private RoomController roomController = null;

    void Awake()
    {
        mainCamera = Camera.main;
        roomController = FindObjectOfType<RoomController>();
        roomController.OnRoomLoaded += OnRoomLoaded;
    }

    private void OnDestroy()
    {
        // OnRoomLoaded is only subscribed in Awake, so this unsubscribes the same handler.
        roomController.OnRoomLoaded -= OnRoomLoaded;
    }

    void OnRoomLoaded(string roomName)
    {
        StartCoroutine(GetAllLinkButtons());
    }

    IEnumerator GetAllLinkButtons()
    {
        // Waits one frame so objects of the freshly loaded room exist before the search.
        yield return null;
        // Fetch all link buttons in the scene
        List<UILinkButton> linkButtons = FindObjectsOfType<UILinkButton>(true).ToList();
        // A list of all GameObjects of elements with the "LinkButton" script component
        foreach (UILinkButton linkButton in linkButtons)
        {
            // Buttons are appended on every room load without clearing; destroyed ones are skipped
            // by the null checks below.
            allUIButtons.Add(linkButton.gameObject);
        }
        // Start coroutines to update link button status
        StartCoroutine(CheckLinkButtonDistances());
        StartCoroutine(CheckLinkButtonVisibility());
    }

    IEnumerator CheckLinkButtonDistances()
    {
        // Remove null link buttons and clear the list of link buttons within the distance
        // Check distance of every link button to the camera and add it to a list if its within the cull distance
        // Disable the renderer of link buttons that are not within the cull distance
        while (true)
        {
            // Rebuilt each pass, so the visibility loop only ever sees buttons that were in range
            // on the last distance check.
            linkButtonsWithinDistance.Clear();
            if (mainCamera == null)
            {
                mainCamera = Camera.main;
                // Retries every second until a main camera exists, for example after a scene
                // change.
                yield return new WaitForSeconds(1);
                continue;
            }
            foreach (GameObject linkButton in allUIButtons)
            {
                if (linkButton == null)
                {
                    continue;
                };
                if (CheckDistance(linkButton.transform.position))
                {
                    linkButtonsWithinDistance.Add(linkButton);
                }
                else
                {
                    // Out-of-range buttons stay off; only the visibility loop, which checks
                    // in-range buttons, turns buttons back on.
                    linkButton.SetActive(false);
                }
            }

            yield return new WaitForSeconds(distanceUpdateInterval);
        }
    }


    IEnumerator CheckLinkButtonVisibility()
    {
        // Check if a link button in the linkButtonsWithinDistance lost was not already deactivated by the distance culling
        // Check if the link button is in the camera's view and deactivate it if it is not
        while (true)
        {
            foreach (GameObject linkButton in linkButtonsWithinDistance)
            {
                if (linkButton == null)
                {
                    continue;
                }
                linkButton.SetActive(CheckInView(linkButton.transform));
            }
            yield return new WaitForSeconds(visibilityUpdateInterval);
        }
    }

    bool CheckDistance(Vector3 position)
    {
        // Squared distances avoid a square root; with 50 units the limit is 2500.
        return (position - mainCamera.transform.position).sqrMagnitude <= cullDistance * cullDistance;
    }

    bool CheckInView(Transform transform)
    {
        Vector3 point = mainCamera.WorldToViewportPoint(transform.position);
        // A margin of 0.2 accepts viewport x and y from -0.2 to 1.2, so buttons just off screen
        // stay active and do not pop in at the edge.
        return point.z > -1 && point.x > -(0+viewportMargin) && point.x < 1+viewportMargin && point.y > -(0+viewportMargin) && point.y < 1+viewportMargin;
    }
}
