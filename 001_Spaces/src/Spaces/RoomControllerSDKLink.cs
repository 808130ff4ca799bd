/*
 * Forwards the campus, content and workspace load requests raised as static events on
 * SpacesRoomHelper to the RoomController on the same GameObject. Awake subscribes and OnDestroy
 * unsubscribes, so the handlers live exactly as long as this component.
 */
using Melritec.Spaces.SDK;
using UnityEngine;

namespace Spaces
{
    /// <summary>
    /// Provide a link between the RoomController(which provides the methods) and the SpacesRoomHelper.
    /// Place this component alongside the RoomController
    /// </summary>
    [RequireComponent(typeof(RoomController))]
    public class RoomControllerSDKLink : MonoBehaviour
    {
        /// <summary>
        /// Set once in Awake; OnDestroy skips unsubscribing while it is null, which matches an
        /// Awake that threw before reaching the subscriptions.
        /// </summary>
        RoomController _roomController;

        void Awake()
        {
            _roomController = GetComponent<RoomController>();
            if (_roomController == null)
                throw new System.NullReferenceException("Failed to connect to room controller");

            // Static events outlive this component, hence the matching removals in OnDestroy.
            SpacesRoomHelper.LoadCampusRequest += EnterCampus;
            SpacesRoomHelper.LoadContentRequest += LoadContent;
            SpacesRoomHelper.LoadWorkspaceRequest += LoadWorkspace;
        }

        void OnDestroy()
        {
            if (_roomController == null)
                return;

            SpacesRoomHelper.LoadCampusRequest -= EnterCampus;
            SpacesRoomHelper.LoadContentRequest -= LoadContent;
            SpacesRoomHelper.LoadWorkspaceRequest -= LoadWorkspace;
        }
        void EnterCampus()
        {
            _roomController.EnterCampus();
        }

        void LoadContent(string contentID, bool multiUser)
        {
            _roomController.EnterLocation(contentID, multiUser);
        }

        void LoadWorkspace(string workspaceID, bool multiUser)
        {
            _roomController.EnterWorkspace(workspaceID, null, multiUser);
        }
    }
}
