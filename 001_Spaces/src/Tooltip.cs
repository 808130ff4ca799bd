/*
 * Holds a tooltip string that can be replaced at runtime.
 */
using UnityEngine;

public class Tooltip : MonoBehaviour
{
    public string toolTipText;

    public void ChangeTooltipText(string newText)
    {
        toolTipText = newText;
    }
}
