/*
 * Turns media walls on or off by their distance from the main camera. After each room load it
 * waits one frame and gathers every MediaWallController in the scene, inactive ones too. It then
 * starts a loop that, every distanceUpdateInterval seconds, activates walls within cullDistance
 * and deactivates the rest.
 */
using System.Collections;
using System.Collections.Generic;
using Spaces.MediaWall;
using Spaces;
using UnityEngine;

public class MediaWallCuller : MonoBehaviour
{
  public float cullDistance = 50f;
  public float distanceUpdateInterval = 0.5f; // How often to check distances

  private List<GameObject> allMediaWalls = new List<GameObject>();
  private Camera mainCamera;
  private RoomController roomController;

  private void Awake()
  {
    mainCamera = Camera.main;
    roomController = FindObjectOfType<RoomController>();
    // Awake expects a RoomController in the scene, and OnDestroy removes this handler again.
    roomController.OnRoomLoaded += OnRoomLoaded;
  }

  private void OnDestroy()
  {
    roomController.OnRoomLoaded -= OnRoomLoaded;
  }

  private void OnRoomLoaded(string roomName)
  {
    StartCoroutine(GetAllMediaWalls());
  }

  private IEnumerator GetAllMediaWalls()
  {
    // wait 1 frame 
    yield return null;

    // Collect all media walls
    foreach (MediaWallController mediaWall in FindObjectsOfType<MediaWallController>(true))
    {
      allMediaWalls.Add(mediaWall.gameObject);
    }

    StartCoroutine(CheckDistances());
  }

  private IEnumerator CheckDistances()
  {
    while (true)
    {
      // While no main camera exists, the loop retries once per second and leaves every wall as it
      // is.
      if (mainCamera == null)
      {
        mainCamera = Camera.main; // camera can change when joining lobbies
        yield return new WaitForSeconds(1);
        continue;
      }

      foreach (GameObject mediaWall in allMediaWalls)
      {
        // Walls destroyed since collection stay in the list and are skipped here.
        if (mediaWall == null) continue;

        if (CheckDistance(mediaWall.transform.position))
        {
          mediaWall.SetActive(true);
        }
        else
        {
          mediaWall.SetActive(false);
        }
      }

      yield return new WaitForSeconds(distanceUpdateInterval);
    }
  }

  private bool CheckDistance(Vector3 position)
  {
    Vector3 diff = position - mainCamera.transform.position;
    // Comparing squared lengths avoids a square root. With cullDistance 50 the limit is 2500, so a
    // wall 40 units away (1600) stays active and one 60 units away (3600) is hidden.
    return diff.sqrMagnitude <= cullDistance * cullDistance;
  }
}
