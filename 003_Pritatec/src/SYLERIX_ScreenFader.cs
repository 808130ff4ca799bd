using System.Collections;
using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Fades the view of a rig to black and back by the alpha of a fade material in front of the
    /// camera.
    /// </summary>
    public class SYLERIX_ScreenFader : MonoBehaviour
    {
        [Tooltip("Seconds a fade takes.")]
        public float fadeDuration = 0.5f;
        public Material fadeMaterial;
        [Tooltip("Shown only while the view is at least partly dark.")]
        public Renderer fadeRenderer;

        private Coroutine fadeRoutine;

        /// <summary>
        /// Fades from black to the scene.
        /// </summary>
        public void FadeIn()
        {
            StartFade(0f);
        }

        /// <summary>
        /// Fades from the scene to black.
        /// </summary>
        public void FadeOut()
        {
            StartFade(1f);
        }

        private void StartFade(float targetAlpha)
        {
            if (fadeRoutine != null)
            {
                StopCoroutine(fadeRoutine);
            }
            fadeRoutine = StartCoroutine(Fade(targetAlpha));
        }

        private IEnumerator Fade(float targetAlpha)
        {
            float startAlpha = fadeMaterial.color.a;
            float time = 0f;
            while (time < fadeDuration)
            {
                time += Time.deltaTime;
                SetAlpha(Mathf.Lerp(startAlpha, targetAlpha, time / fadeDuration));
                yield return null;
            }
            SetAlpha(targetAlpha);
            fadeRoutine = null;
        }

        private void SetAlpha(float alpha)
        {
            fadeMaterial.color = new Color(0, 0, 0, alpha);
            if (fadeRenderer != null)
            {
                fadeRenderer.enabled = alpha > 0f;
            }
        }
    }
}
