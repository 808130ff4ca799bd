/*
 * Spawns an emote on every peer when the owning player sends an emote name. Fusion runs
 * RpcSpawnEmote on all clients. Each client looks the name up in the container for its own
 * selected locale, instantiates the prefab above the avatar's head (or in front of the camera for
 * the sender) and starts its image and sound.
 */
using Fusion;
using UnityEngine;
using UnityEngine.Localization.Settings;

namespace Spaces.Emote
{
    public class EmoteSpawner : NetworkBehaviour
    {
		[SerializeField]
		private EmotesContainer[] languageContainers;
		[SerializeField]
		private GameObject emotePrefab;
		private RPM_AvatarToPlayerRig avatarToPlayerRig;

        private Transform mainCam;
        private Transform MainCam
        {
            get
            {
                if (mainCam == null)
                {
                    mainCam = Camera.main.transform;
                }

                return mainCam;
            }
        }

        /// <summary>
        /// Returns the container whose languageCode matches the selected locale's code. With no
        /// match it logs a warning and falls back to the first container, or returns null if the
        /// array is empty.
        /// </summary>
        private EmotesContainer CurrentContainer
        {
            get
            {
                var currentLocale = LocalizationSettings.SelectedLocale;
                foreach (var container in languageContainers)
                {
                    if (container.languageCode == currentLocale.Identifier.Code)
                        return container;
                }

                Debug.LogWarning($"No emote container found for language {currentLocale.Identifier.Code}. Using fallback.");
                return languageContainers.Length > 0 ? languageContainers[0] : null;
            }
        }

        [Rpc(RpcSources.InputAuthority, RpcTargets.All)]
        public void RpcSpawnEmote(string name)
		{
			var emotesContainer = CurrentContainer;

			if (emotesContainer == null)
			{
				Debug.LogError("No emote container available!");
				return;
			}

			// The lookup uses this client's language container, so the name must exist in every
			// language's list. The first emote with that name is used.
			var emoteData = emotesContainer.emotes.Find(x => x.name == name);
			if (emoteData == null)
			{
				Debug.LogError($"Emote '{name}' not found in container for language {LocalizationSettings.SelectedLocale.Identifier.Code}");
				return;
			}

			var emote = Instantiate(emotePrefab).GetComponent<EmoteBehaviour>();
			// The rig is searched once among the children of this object's parent, then cached for
			// later emotes.
			if (avatarToPlayerRig == null)
				avatarToPlayerRig = transform.parent.GetComponentInChildren<RPM_AvatarToPlayerRig>();

			var HeadTop_PosToMove = avatarToPlayerRig.HeadTop_End.position;
			HeadTop_PosToMove += avatarToPlayerRig.avatarInFoLableToHeadOffset;
			var HeadTop_RotationToMove = avatarToPlayerRig.HeadTop_End.rotation;

			// Only the sender's own copy moves in front of its camera, and only in VR or
			// first-person view: 0.4 units ahead with the canvas at half scale in VR, 0.2 ahead at
			// 0.3 scale otherwise. Rotation always follows the head bone.
			if (HasInputAuthority)
			{
				if (LocalPlayer.IsVRUSer || PlayerViewChanger.Instance.IsFirstPersonView)
				{
					emote.transform.SetPositionAndRotation(MainCam.transform.position + (MainCam.transform.forward * (LocalPlayer.IsVRUSer ? 0.4f : 0.2f)), HeadTop_RotationToMove);
					emote.GetComponentInChildren<Canvas>().transform.localScale *= LocalPlayer.IsVRUSer ? 0.5f :  0.3f;
				}
				else
        			emote.transform.SetPositionAndRotation(HeadTop_PosToMove, HeadTop_RotationToMove);
			}
			else
        		emote.transform.SetPositionAndRotation(HeadTop_PosToMove, HeadTop_RotationToMove);
			
			emote.StartEmote(emoteData.image, emoteData.sound);
		}
    }
}
