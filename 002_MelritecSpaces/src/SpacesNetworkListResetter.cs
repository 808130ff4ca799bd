/*
 * Resets a list of SpacesNetworkResettable components assigned in the inspector and skips null
 * entries. It runs one coroutine per entry and counts those still running, so IsResetting stays
 * true until each one finishes. In the emulator, Awake first saves each listed object's current
 * state as its original.
 */
using System.Collections;
using Melritec.Spaces.SDK;
using UnityEngine;

namespace Melritec.Spaces
{

  public class SpacesNetworkListResetter : MonoBehaviour, IResetter, IResetProvider
  {

    int numCoroutinesRunning = 0;
    public bool IsResetting { get { return numCoroutinesRunning > 0; } }
    public SpacesNetworkResettable[] resettables;
    /// <summary>
    /// Returns the serialized array itself, null entries included.
    /// </summary>
    public object[] ObjectsToReset { get { return resettables; } }

    void Awake()
    {
      if (SpacesRuntimeData.IsEmulator())
      {
        // Save initial state for use in Spaces Emulator
        foreach (SpacesNetworkResettable spacesNetworkResettable in resettables)
        {
          if (spacesNetworkResettable != null)
          {
            // This local array shadows the resettables field only inside this block.
            IResettable[] resettables = spacesNetworkResettable.GetComponents<IResettable>();
            foreach (IResettable resettable in resettables)
            {
              resettable.SetCurrentStateAsOriginal();
            }
          }
        }
      }
    }

    public void DoReset()
    {
      ResetResettables(0f);
    }

    public void DoReset(float delay)
    {
      ResetResettables(delay);
    }

    private void ResetResettables(float delay)
    {
      foreach (SpacesNetworkResettable resettable in resettables)
      {
        if (resettable != null)
        {
          numCoroutinesRunning++;
          StartCoroutine(ResetCoroutineWrapper(resettable, delay));
        }
      }
    }

    IEnumerator ResetCoroutineWrapper(SpacesNetworkResettable resettable, float delay)
    {
      yield return StartCoroutine(resettable.ResetCoroutine(delay));
      numCoroutinesRunning--;
    }
  }
}
