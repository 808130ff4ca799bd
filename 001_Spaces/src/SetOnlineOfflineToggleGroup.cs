/*
 * At Start, mirrors SpacesConfig.OfflineMode onto the two toggles without firing their change
 * events. It shows the optional seminar button and session list only when online.
 */
using UnityEngine;
using UnityEngine.UI;

public class SetOnlineOfflineToggleGroup : MonoBehaviour
{
    [SerializeField]
    private Toggle toggleOffline;
    [SerializeField]
    private Toggle toggleOnline;
    [SerializeField]
    private GameObject seminarButton;
    [SerializeField]
    private GameObject sessionList;

    void Start()
    {
        toggleOffline.SetIsOnWithoutNotify(Spaces.Common.SpacesConfig.OfflineMode);
        toggleOnline.SetIsOnWithoutNotify(!Spaces.Common.SpacesConfig.OfflineMode);
        
        if (seminarButton != null)
        {
            seminarButton.SetActive(!Spaces.Common.SpacesConfig.OfflineMode);
        }
        if (sessionList != null)
        {
            sessionList.SetActive(!Spaces.Common.SpacesConfig.OfflineMode);
        }
    }
}
