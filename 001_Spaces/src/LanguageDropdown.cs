/*
 * Keeps a TextMeshPro dropdown and the Unity Localization selected locale in step in both
 * directions. The dropdown options are built once, on first use, from the serialized
 * supportedLanguages list. A dropdown index is mapped back to that list by position. When the
 * object is enabled or the locale changes elsewhere, the dropdown moves to the entry whose
 * localeCode matches, falling back to "en". When the user picks an entry, its code is looked up
 * among the available locales and becomes the selected locale.
 */
using UnityEngine;
using UnityEngine.Localization.Settings;
using TMPro;
using System.Collections.Generic;

public class LanguageDropdown : MonoBehaviour
{
    /// <summary>
    /// One dropdown entry; localeCode must equal a locale's Identifier.Code for both selection
    /// matching and locale lookup to succeed.
    /// </summary>
    [System.Serializable]
    public class LanguageData
    {
        public string localeCode;
        public string displayName;
        public Sprite flagSprite;
    }

    [SerializeField] private TMP_Dropdown dropdown;
    [SerializeField] private List<LanguageData> supportedLanguages = new List<LanguageData>();

    private const string DEFAULT_LANGUAGE = "en";
    /// <summary>
    /// Set after the first Initialize, so options are built once even though SetDropdownSelection
    /// runs on every enable and every locale change.
    /// </summary>
    private bool isInitialized = false;

    public void Awake()
    {
        // Subscribed in Awake rather than OnEnable, so the handler stays attached while the object
        // is disabled; it is removed only in OnDestroy.
        LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
    }

    private void Start()
    {
        // Empty Start method as we're using OnEnable instead
    }

    private void OnEnable()
    {
        SetDropdownSelection();
    }

    public void OnSelectedLocaleChanged(UnityEngine.Localization.Locale locale)
    {
        SetDropdownSelection();
    }

    private void SetDropdownSelection()
    {
        // First ensure dropdown is initialized
        if (dropdown == null)
        {
            return;
        }

        // Force initialization if not done yet
        if (!isInitialized)
        {
            Initialize();
        }

        // Get current locale code - we need to find matching language data
        string preferredLocale = LocalizationSettings.SelectedLocale.Identifier.Code;
        
        // Find index by locale code, not by display name
        int index = supportedLanguages.FindIndex(lang => lang.localeCode == preferredLocale);
        
        // Example: with entries en and de and "de" selected, the index is 1 and the second option
        // is shown.
        if (index >= 0)
        {
            dropdown.value = index;
            Debug.Log($"Set dropdown selection to index {index} for locale {preferredLocale}");
        }
        else
        {
            Debug.LogWarning($"Preferred locale '{preferredLocale}' not found in supported languages");
            // Default to English if no match found
            int defaultIndex = supportedLanguages.FindIndex(lang => lang.localeCode == DEFAULT_LANGUAGE);
            if (defaultIndex >= 0)
            {
                dropdown.value = defaultIndex;
            }
        }
    }

    private void Initialize()
    {
        if (isInitialized)
        {
            return;
        }

        InitializeDropdown();
        isInitialized = true;
    }

    /// <summary>
    /// Appends one entry per available locale, using the locale asset's name as the label and no
    /// flag sprite.
    /// </summary>
    private void InitializeLocalesList()
    {
        foreach (var locale in LocalizationSettings.AvailableLocales.Locales)
        {
            supportedLanguages.Add(new LanguageData
            {
                localeCode = locale.Identifier.Code,
                displayName = locale.name,
                flagSprite = null // Will be set manually if needed
            });
        }
    }

    private void InitializeDropdown()
    {
        // Ensure dropdown is not null
        if (dropdown == null)
        {
            Debug.LogError("Dropdown reference is missing!");
            return;
        }

        // Clear existing options
        dropdown.ClearOptions();
        
        // Check if we have languages
        if (supportedLanguages.Count == 0)
        {
            Debug.LogWarning("No supported languages configured!");
            return;
        }
        
        // Create dropdown options
        var options = new List<TMP_Dropdown.OptionData>();
        foreach (var lang in supportedLanguages)
        {
            if (string.IsNullOrEmpty(lang.localeCode))
            {
                Debug.LogWarning($"Empty locale code found for language: {lang.displayName}");
                continue;
            }
            
            options.Add(new TMP_Dropdown.OptionData(lang.displayName, lang.flagSprite));
            Debug.Log($"Added language option: {lang.displayName} ({lang.localeCode})");
        }
        
        // Add options to dropdown
        dropdown.AddOptions(options);
        
        // Set up dropdown callback
        dropdown.onValueChanged.RemoveAllListeners(); // Clear existing listeners
        dropdown.onValueChanged.AddListener(OnLanguageSelectedByDropdown);
    }

    private void OnLanguageSelectedByDropdown(int index)
    {
        // The dropdown index is used directly as a position in supportedLanguages; indices outside
        // the list are ignored.
        if (index >= 0 && index < supportedLanguages.Count)
        {
            string localeCode = supportedLanguages[index].localeCode;
            if (string.IsNullOrEmpty(localeCode))
            {
                Debug.LogError($"Invalid locale code for index: {index}");
                return;
            }
            
            Debug.Log($"Language selected: {supportedLanguages[index].displayName} ({localeCode})");
            ChangeLocale(localeCode);
        }
    }

    private void ChangeLocale(string localeCode)
    {
        if (string.IsNullOrEmpty(localeCode))
        {
            Debug.LogError("Attempted to change to empty locale code");
            return;
        }
        
        // GetLocale returns null when no available locale has this code; the error is logged only
        // once initialization has run.
        var locale = LocalizationSettings.AvailableLocales.GetLocale(localeCode);
        if (locale == null)
        {
            if (isInitialized)
            {
                Debug.LogError($"Could not find locale for code: {localeCode}");
            }
            return;
        }
        
        Debug.Log($"Changing locale to: {localeCode}");
        LocalizationSettings.SelectedLocale = locale;
    }

    private void OnDestroy()
    {
        // Clean up event listeners
        if (dropdown != null)
        {
            dropdown.onValueChanged.RemoveAllListeners();
        }
        // SelectedLocaleChanged is a static event, so without this the destroyed component would
        // still receive callbacks.
        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
    }
}
