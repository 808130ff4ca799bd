using System;
using UnityEngine;

namespace Fusion.XR.Shared
{
    /// <summary>
    /// Starts and ends the Fusion session of a room. Connect creates a NetworkRunner, starts the
    /// session named roomName in the given mode (Shared for a shared room, Single offline) and,
    /// once it runs, spawns the local player's prefab with the local player as input authority.
    /// OnConnectionStatusChanged is raised when connecting starts, when it has ended either way
    /// and on Disconnect.
    /// </summary>
    public class FusionConnectionManager : MonoBehaviour
    {
        public string roomName = "Room";
        public GameMode mode = GameMode.Shared;

        [Tooltip("The local player's networked prefab, spawned once connected.")]
        [SerializeField] private NetworkObject userPrefab;

        private NetworkRunner runner;

        public event Action OnConnectionStatusChanged;

        /// <summary>
        /// The runner exists as soon as this returns (callers look it up right away); the session
        /// starts at the next network tick.
        /// </summary>
        public async void Connect()
        {
            // A runner serves one session only, so each connection gets its own.
            runner = new GameObject("NetworkRunner").AddComponent<NetworkRunner>();
            NetworkRunner connectingRunner = runner;

            OnConnectionStatusChanged?.Invoke();

            StartGameResult result = await connectingRunner.StartGame(new StartGameArgs
            {
                GameMode = mode,
                SessionName = roomName
            });

            if (result.Ok)
            {
                Debug.Log("FusionConnectionManager: connected to " + roomName + " (" + mode + ")");
                connectingRunner.Spawn(userPrefab, transform.position, transform.rotation, connectingRunner.LocalPlayer);
            }
            else
            {
                Debug.LogError("FusionConnectionManager: could not connect to " + roomName + ": " + result.ErrorMessage);
            }

            OnConnectionStatusChanged?.Invoke();
        }

        /// <summary>
        /// Ends the session, if one was started (the start room has none); the runner's object
        /// stays for its owner to destroy.
        /// </summary>
        public void Disconnect()
        {
            if (runner != null)
            {
                runner.Shutdown(false);
                runner = null;
            }

            OnConnectionStatusChanged?.Invoke();
        }
    }
}
