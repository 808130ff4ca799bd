using System;
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class MediaListFilter : MonoBehaviour
{
    /// <summary>
    /// -1 has every bit set, so until the first update every media type matches the filter.
    /// </summary>
    static int filterValue = -1;
    /// <summary> Use bit masks to determine available media types </summary>
    public static int FilterValue => filterValue;
    public Transform filterPanel;
    public GameObject filterTogglePrefab;
    public Dictionary<MediaController.MediaType, Toggle> toggleDict = new Dictionary<MediaController.MediaType, Toggle>();
    public UnityEvent filterChanged = new UnityEvent();
    
    private void Awake()
    {
        InitFilter();
        UpdateFilterValue();
    }
    
    /// <summary>
    /// Creates one toggle for each MediaType, all switched on, and keys it by type.
    /// </summary>
    private void InitFilter()
    {
        foreach (MediaController.MediaType type in (MediaController.MediaType[])Enum.GetValues(typeof(MediaController.MediaType)))
        {
            var toggle = Instantiate(filterTogglePrefab, filterPanel).GetComponent<Toggle>();
            toggle.name = type.ToString();
            toggle.GetComponentInChildren<TextMeshProUGUI>().text = type.ToString();
            toggle.SetIsOnWithoutNotify(true);
            toggle.onValueChanged.AddListener(_ => { UpdateFilterValue(); });
            toggleDict.Add(type, toggle);
        }
    }

    /// <summary> Using bit masks to decide what to display </summary>
    public void UpdateFilterValue()
    {
        if (toggleDict.Count <= 0)
        {
            Debug.LogError("No filter toggles active, abort!");
            return;
        }
        
        filterValue = 0;

        for (var i = 0; i < toggleDict.Count; i++)
        {
            Toggle toggle = toggleDict.ElementAt(i).Value;
            // The bit comes from the toggle's position in the dictionary, not from the enum value.
            // MatchFilter compares against the enum value, so the two agree only when enum values
            // are 1, 2, 4 and so on in declaration order. For example, with three toggles where
            // the second is off, the filter is 0b101 = 5.
            filterValue |= toggle.isOn ? (1 << i) : 0;
        }
      
        filterChanged.Invoke();
    }

    /// <summary> Use bit masks to determine available media types </summary>
    public void SetFilterValue(MediaController.MediaType[] allowedTypes)
    {
        var val = 0;
        
        foreach (MediaController.MediaType type in allowedTypes)
        {
            val |= (int)type;
        }
        
        // Unlike UpdateFilterValue, this does not invoke filterChanged and does not move the
        // toggles.
        filterValue = val;
    }

    /// <summary> Returns true if the media type is within the set filter </summary>
    public static bool MatchFilter(MediaController.MediaType type) => (filterValue & (int) type) != 0;
}
