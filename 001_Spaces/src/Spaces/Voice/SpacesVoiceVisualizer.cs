/*
 * Shows a speaking indicator for a Photon Voice Speaker: each frame it turns whether the speaker
 * is playing into a volume of 0 or 1 and picks the matching sprite from an ordered array.
 */
using Photon.Voice.Unity;
using UnityEngine;

namespace Spaces.Voice
{
    public class SpacesVoiceVisualizer : MonoBehaviour
    {
        [SerializeField] private Sprite[] sprites;
        [SerializeField] private SpriteRenderer spriteRenderer;

        private float MicVolume = 0;

        [SerializeField] private Speaker speaker;

        private void Awake(){
          // Stays hidden until the first Update assigns a sprite and turns the renderer on.
          spriteRenderer.enabled = false;
        }
        private void Start()
        {

        }

        private void Update()
        {
            if (speaker.IsPlaying)
            {
                MicVolume = 1;
            }
            else
            {
                MicVolume = 0;
            }
            UpdateSpriteOnSpriteRenderer();
        }

        private void UpdateSpriteOnSpriteRenderer()
        {
            spriteRenderer.sprite = GetSpriteByNormalizedVolume(MicVolume);
            spriteRenderer.enabled = true;
        }

        private Sprite GetSpriteByNormalizedVolume(float volume)
        {
            // Splits 0 to 1 into equal sections, one per sprite. With 4 sprites, a volume of 0
            // picks sprites[0] and a volume of 1 picks sprites[3].
            var sectionSize = 1f / sprites.Length;
            for (var i = 0; i < sprites.Length; i++)
            {
                if (volume <= (i + 1) * sectionSize)
                {
                    return sprites[i];
                }
            }
            // Reached only for volumes above 1, which get the last sprite.
            return sprites[sprites.Length - 1];
        }

    }
}
