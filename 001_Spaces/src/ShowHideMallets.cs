/*
 * Shows both mallet objects while this component is enabled and hides them when it is disabled.
 */
using UnityEngine;
using Spaces.Common;

public class ShowHideMallets : MonoBehaviour
{
    public GameObject malletLeft;
    public GameObject malletRight;

    public void OnEnable()
    {
        malletLeft.SetActive(true);
        malletRight.SetActive(true);
    }

    public void OnDisable()
    {
        malletLeft.SetActive(false);
        malletRight.SetActive(false);
    }

}
