using UnityEngine;

namespace Melritec
{
    /// <summary>
    /// The currently enabled one of several objects of a kind (the player rigs, switched at
    /// runtime): it takes the slot when enabled and gives it up when disabled.
    /// </summary>
    public abstract class SceneSingleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        public static T Instance { get; private set; }

        protected virtual void OnEnable()
        {
            Instance = this as T;
        }

        protected virtual void OnDisable()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
