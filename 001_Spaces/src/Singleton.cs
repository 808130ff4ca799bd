using UnityEngine;

/// <summary>
/// A manager with one instance. The first one to wake keeps the slot; a later duplicate destroys
/// itself, so a manager kept across scene loads is not doubled when its scene loads again.
/// </summary>
public abstract class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T instance;

    public static T Instance
    {
        get
        {
            if (instance == null)
            {
                instance = FindObjectOfType<T>();
            }
            return instance;
        }
    }

    protected virtual void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }
        instance = this as T;
    }
}
