using System;

namespace Melritec.Spaces.SDK
{
    /// <summary>
    /// Lets room content ask the app to change the room: the app listens to the requests.
    /// </summary>
    public static class SpacesRoomHelper
    {
        public static event Action LoadCampusRequest;
        /// <summary>
        /// The content id and whether the room is shared with other users.
        /// </summary>
        public static event Action<string, bool> LoadContentRequest;
        /// <summary>
        /// The workspace id and whether the room is shared with other users.
        /// </summary>
        public static event Action<string, bool> LoadWorkspaceRequest;

        public static void LoadCampus()
        {
            LoadCampusRequest?.Invoke();
        }

        public static void LoadContent(string contentIdentifier, bool multiUser)
        {
            LoadContentRequest?.Invoke(contentIdentifier, multiUser);
        }

        public static void LoadWorkspace(string workspaceIdentifier, bool multiUser)
        {
            LoadWorkspaceRequest?.Invoke(workspaceIdentifier, multiUser);
        }
    }
}
