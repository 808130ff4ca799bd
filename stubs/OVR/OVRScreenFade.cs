// Stand-in for the Oculus integration's OVRScreenFade (global): a fade whose alpha runs over fadeTime; nothing is drawn.
using UnityEngine;

public class OVRScreenFade : MonoBehaviour
{
    public float fadeTime = 2.0f;
    public Color fadeColor = new Color(0.01f, 0.01f, 0.01f, 1.0f);

    // The cover's opacity: 1 hides the view, 0 shows it.
    float currentAlpha;

    float fromAlpha;
    float toAlpha;
    float elapsed;
    bool fading;

    /// <summary>Fades from the colour to the view.</summary>
    public void FadeIn()
    {
        StartFade(1f, 0f);
    }

    /// <summary>Fades from the view to the colour.</summary>
    public void FadeOut()
    {
        StartFade(0f, 1f);
    }

    void StartFade(float from, float to)
    {
        fromAlpha = from;
        toAlpha = to;
        elapsed = 0f;
        fading = true;
        currentAlpha = from;
    }

    void Update()
    {
        if (!fading) return;
        elapsed += Time.deltaTime;
        float t = fadeTime > 0f ? Mathf.Clamp01(elapsed / fadeTime) : 1f;
        currentAlpha = Mathf.Lerp(fromAlpha, toAlpha, t);
        if (t >= 1f) fading = false;
    }
}
