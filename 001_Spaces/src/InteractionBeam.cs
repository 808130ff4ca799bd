using UnityEngine;
using System.Collections;

// Class that handles the curved beam from the hand towards an interaction target.
[RequireComponent(typeof(LineRenderer))]
public class InteractionBeam : MonoBehaviour
{
    public Transform target; // Target the beam goes towards
    private LineRenderer lineRenderer;
    private Vector3 intermediateTargetPosition;
    public Color hoverColor;
    public Color grabColor;
    public Color particleHoverColor;
    public Color particleGrabColor;
    [SerializeField] private ParticleSystem handParticles;
    private ParticleSystem.ColorOverLifetimeModule particlesColorModule;
    public float lerpRate = 5f; // Speed of transition, higher is faster
    private int curveResolution = 20; // Number of points on the line

    void Start()
    {
        // SetColor may have run Setup already, before Start.
        if(lineRenderer == null) { Setup(); }
    }

    private void Setup()
    {
        particlesColorModule = handParticles.colorOverLifetime;
        lineRenderer = GetComponent<LineRenderer>();
        // The point count is fixed here. DrawBezierCurve writes exactly curveResolution points.
        lineRenderer.positionCount = curveResolution;
    }

    void Update()
    {
        if (target != null)
        {
            Vector3 start = base.transform.position;
            Vector3 end = target.position;

            // Calculate the midpoint for the intermediate control point
            Vector3 midpoint = Vector3.Lerp(start, end, 0.5f);

            // Apply Lerp to interpolate towards the midpoint
            intermediateTargetPosition = Vector3.Lerp(intermediateTargetPosition, midpoint, Time.deltaTime * lerpRate);


            // Update the rotation of the beam
            base.transform.rotation = Quaternion.LookRotation(Vector3.Normalize(start - intermediateTargetPosition), Vector3.up);

            // Draw the Bézier curve
            DrawBezierCurve(start, intermediateTargetPosition, end);
        }
    }

    private void DrawBezierCurve(Vector3 start, Vector3 control, Vector3 end)
    {
        for (int i = 0; i < curveResolution; i++)
        {
            // Divides by curveResolution - 1 so that t reaches exactly 0 and 1. With 20 points the
            // step is 1/19, and both ends lie on start and end.
            float t = i / (curveResolution - 1f);
            Vector3 point = CalculateBezierPoint(t, start, control, end);
            lineRenderer.SetPosition(i, point);
        }
    }

    private Vector3 CalculateBezierPoint(float t, Vector3 start, Vector3 control, Vector3 end)
    {
        // Quadratic Bézier. At t = 0.5 the point is 0.25·start + 0.5·control + 0.25·end.
        return (1 - t) * (1 - t) * start + 2 * (1 - t) * t * control + t * t * end;
    }

    public void SetColor(bool isGrabbed)
    {
        if(lineRenderer == null) { Setup();}

        if (target != null)
        {
            Vector3 end = target.position;
            Vector3 start = base.transform.position;
            // Calculate the midpoint for the intermediate control point
            intermediateTargetPosition = Vector3.Lerp(start, end, 0.5f);
        }
            Color targetColor = isGrabbed ? grabColor : hoverColor;
        // A coroutine cannot start on an inactive object, so the colour change is skipped there.
        if (base.gameObject.activeInHierarchy)
        {
            // Repeated calls start parallel fades. The one that finishes last sets the final
            // colour.
            StartCoroutine(LerpEmissionColor(targetColor, 0.5f));
        }
    }

    IEnumerator LerpEmissionColor(Color targetColor, float duration)
    {
        // Accessing .material makes a per-instance copy, so other beams sharing the material are
        // not changed.
        Color startColor = lineRenderer.material.GetColor("_EmissionColor");
        float time = 0;

        while (time < duration)
        {
            float t = time / duration;
            Color lerpedColor = Color.Lerp(startColor, targetColor, t);
            lineRenderer.material.SetColor("_EmissionColor", lerpedColor);
            time += Time.deltaTime;
            yield return null; // Wait for the next frame
        }

        lineRenderer.material.SetColor("_EmissionColor", targetColor); // Ensure final color is set
    }
}
