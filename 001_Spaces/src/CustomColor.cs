/*
 * Colors this UI element once at Start from the loaded customization settings, using the
 * inspector's enum value to choose a fill color and a text color. The fill goes to an Image on
 * this object. The text color goes to the first TextMeshPro text and the first legacy Text found
 * on it or its children.
 */
using Spaces;
using Spaces.Settings;
using UnityEngine;
using UnityEngine.UI;

public class CustomColor : MonoBehaviour
{
    public ColorSelection colorSelection;

    public enum ColorSelection
    {
        PrimaryButtonColor,
        SecondaryButtonColor,
        MainBackgroundColor,
        MainForegroundColor,
    }

    void Start()
    {
        //Default color
        Color colorSelected = Color.green;
        Color colorTextSelected = Color.black;

        switch (colorSelection)
        {
            case ColorSelection.PrimaryButtonColor:
                colorSelected = CustomizationLoader.Instance.customizationSetting.primaryButtonColor;
                colorTextSelected = CustomizationLoader.Instance.customizationSetting.primaryButtonTextColor;
                break;

            case ColorSelection.SecondaryButtonColor:
                colorSelected = CustomizationLoader.Instance.customizationSetting.secondaryButtonColor;
                colorTextSelected = CustomizationLoader.Instance.customizationSetting.secondaryButtonTextColor;
                break;

            case ColorSelection.MainBackgroundColor:
                colorSelected = CustomizationLoader.Instance.customizationSetting.mainBackgroundColor;
                colorTextSelected = CustomizationLoader.Instance.customizationSetting.mainForegroundColor;
                break;

            // Foreground elements use the foreground color for both fill and text.
            case ColorSelection.MainForegroundColor:
                colorSelected = CustomizationLoader.Instance.customizationSetting.mainForegroundColor;
                colorTextSelected = CustomizationLoader.Instance.customizationSetting.mainForegroundColor;
                break;
        }

        //Update Color
        if (GetComponent<Image>() != null)
        {
            GetComponent<Image>().color = colorSelected;
        }

        //Update text color
        if (GetComponentInChildren<TMPro.TextMeshProUGUI>() != null)
        {
            GetComponentInChildren<TMPro.TextMeshProUGUI>().color = colorTextSelected;
        }

        if (GetComponentInChildren<Text>() != null)
        {
            GetComponentInChildren<Text>().color = colorTextSelected;
        }
    }


    void Update()
    {
        
    }
}
