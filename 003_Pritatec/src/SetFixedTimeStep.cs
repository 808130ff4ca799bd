using System.Collections;

using UnityEngine;
using UnityEngine.XR;

namespace Pritatec
{

    public class SetFixedTimeStep : MonoBehaviour
    {
        // This script will set the Physics TimeStep (via Time.fixedDeltaTime) to the Device refresh rate to reduce jitter when
        // interacting with objects.
        // It iterates multiple times in case the Refresh Rate is modified after the application has started

        IEnumerator Start()
        {
            // Set three times a second apart so the step follows refresh-rate changes after
            // startup.
            yield return new WaitForSeconds(1.0f);
            SetTimeStep();
            yield return new WaitForSeconds(1.0f);
            SetTimeStep();
            yield return new WaitForSeconds(1.0f);
            SetTimeStep();
        }

        static void SetTimeStep()
        {
            float timeStep;
            // Uses the display refresh rate when no XR device reports one; 90 Hz gives about
            // 0.0111 s. When neither reports a rate, the current step is kept.
            if (XRDevice.refreshRate != 0)
            {
                timeStep = 1.0f / XRDevice.refreshRate;
            }
            else
            {
                timeStep = Screen.currentResolution.refreshRate != 0 ? 1.0f / Screen.currentResolution.refreshRate : Time.fixedDeltaTime;
            }

            Debug.Log("Setting fixedDeltaTime to " + timeStep);
            Time.fixedDeltaTime = timeStep;
        }

        private void Update()
        {
        }
    }
}
