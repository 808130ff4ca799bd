using System.Collections;
using UnityEngine;

/// <summary>
/// Brings the face of a Ready Player Me avatar to life: the eyes blink now and then through the
/// avatar's eyeBlinkLeft and eyeBlinkRight blend shapes.
/// </summary>
public class RPM_BlendShapeController : MonoBehaviour
{
    private const string BLINK_LEFT = "eyeBlinkLeft";
    private const string BLINK_RIGHT = "eyeBlinkRight";

    [SerializeField] private float minBlinkInterval = 2f;
    [SerializeField] private float maxBlinkInterval = 6f;
    [SerializeField] private float blinkDuration = 0.15f;

    private SkinnedMeshRenderer faceRenderer;
    private int blinkLeftIndex;
    private int blinkRightIndex;

    /// <summary>
    /// Finds the blink blend shapes of the renderer's mesh and starts blinking. A mesh without
    /// them (index -1) stays still.
    /// </summary>
    public void Setup(SkinnedMeshRenderer renderer)
    {
        faceRenderer = renderer;
        blinkLeftIndex = renderer.sharedMesh.GetBlendShapeIndex(BLINK_LEFT);
        blinkRightIndex = renderer.sharedMesh.GetBlendShapeIndex(BLINK_RIGHT);

        if (blinkLeftIndex >= 0 || blinkRightIndex >= 0)
        {
            StartCoroutine(BlinkRoutine());
        }
    }

    private IEnumerator BlinkRoutine()
    {
        while (true)
        {
            yield return new WaitForSeconds(Random.Range(minBlinkInterval, maxBlinkInterval));
            SetBlink(100f);
            yield return new WaitForSeconds(blinkDuration);
            SetBlink(0f);
        }
    }

    private void SetBlink(float weight)
    {
        if (blinkLeftIndex >= 0)
        {
            faceRenderer.SetBlendShapeWeight(blinkLeftIndex, weight);
        }

        if (blinkRightIndex >= 0)
        {
            faceRenderer.SetBlendShapeWeight(blinkRightIndex, weight);
        }
    }
}
