/*
 * Once a new room has loaded, this spawns a networked chat-bubble zone at every audio zone in the
 * scene. Each bubble gets the audio zone's radius as its size and a voice interest group number
 * above every group already in use.
 */
using Fusion;
using Fusion.XR.Zone;
using Melritec.Spaces;
using UnityEngine;

namespace Spaces
{
    public class AudioZoneSpawner : MonoBehaviour
    {
        [SerializeField] private GameObject ChatBubblePrefab = null;

        private void Start()
        {
            FindObjectOfType<RoomController>().OnNewRoomLoaded += SpawnChatBubbles;
        }

        public void SpawnChatBubbles()
        {
            var networkRunner = FindObjectOfType<NetworkRunner>();
            var audioZones = FindObjectsOfType<AudioZone>();
            // The pattern also catches a null array. If there are no audio zones, nothing is
            // spawned.
            if (audioZones is not { Length: > 0 })
            {
                return;
            }
            foreach (var sound in audioZones)
            {
                var go = networkRunner.Spawn(ChatBubblePrefab, sound.transform.position, sound.transform.rotation);
                // Every spawn calls NextFreeInterestGroup again, which rescans the scene for the
                // current highest group.
                go.GetComponent<Zone>().PhotonVoiceInterestGroup = NextFreeInterestGroup();
                go.GetComponent<Zone>().size = sound.radius;
            }
        }

        private byte NextFreeInterestGroup()
        {
            // Groups below 2 never raise the starting value, so the result is at least 3. For
            // example, existing groups 0, 3 and 5 leave newID at 5, and 6 is returned.
            byte newID = 2;
            if (FindObjectsOfType<Zone>() is { } audibleZones)
            {
                foreach (var zone in audibleZones)
                {
                    if (zone.PhotonVoiceInterestGroup >= newID)
                    {
                        newID = zone.PhotonVoiceInterestGroup;
                    }
                }
            }

            return (byte)(newID + 1);
        }
    }
}
