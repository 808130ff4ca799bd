using UnityEngine;

/// <summary>
/// Information shown for a while when something points at it, such as a player's name tag.
/// </summary>
public class InfoObject : MonoBehaviour
{
    [Tooltip("The information shown, for example the name tag.")]
    public GameObject info;

    [Tooltip("Seconds the information stays after the last ShowInfo.")]
    public float showDuration = 1f;

    private float hideTime;

    private void Start()
    {
        info.SetActive(false);
    }

    public void ShowInfo()
    {
        info.SetActive(true);
        hideTime = Time.time + showDuration;
    }

    private void Update()
    {
        if (info.activeSelf && Time.time >= hideTime)
        {
            info.SetActive(false);
        }
    }
}
