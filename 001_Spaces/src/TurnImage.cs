/*
 * Rotates the object in steps, adding turnStep to its local Euler angles at most once per
 * stepInterval seconds while rotate is true.
 */
using UnityEngine;

public class TurnImage : MonoBehaviour
{
    [Tooltip("Value in seconds")]
    [SerializeField] float stepInterval = 0.1f;
    [Tooltip("Local rotation value per step")]
    [SerializeField] Vector3 turnStep = Vector3.zero;

    [SerializeField] bool rotate = true;

    private float lastStepTime;

    private void Update()
    {
        if (rotate)
        {
            Rotate();
        }
    }

    void Rotate()
    {
        // lastStepTime starts at 0, so the first step comes once Time.time reaches stepInterval.
        if (Time.time >= lastStepTime + stepInterval)
        {
            lastStepTime = Time.time;
            transform.localEulerAngles += turnStep;
        }
    }
}
