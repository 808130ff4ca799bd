using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Spaces.Emote
{
    /// <summary>
    /// An emote shown over a player: its picture and sound, for a while, then it is gone.
    /// </summary>
    public class EmoteBehaviour : MonoBehaviour
    {
        [SerializeField] private Image image;
        [SerializeField] private AudioSource audioSource;
        [Tooltip("Seconds the emote stays.")]
        [SerializeField] private float lifetime = 3f;

        public void StartEmote(Sprite sprite, AudioClip sound)
        {
            image.sprite = sprite;
            if (audioSource != null && sound != null)
            {
                audioSource.PlayOneShot(sound);
            }
            StartCoroutine(DestroyAfterLifetime());
        }

        private IEnumerator DestroyAfterLifetime()
        {
            yield return new WaitForSeconds(lifetime);
            Destroy(gameObject);
        }
    }
}
