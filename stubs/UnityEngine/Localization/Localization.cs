// Stand-in for Unity's Localization package (UnityEngine.Localization): locales, the selected one,
// and localized strings read from string tables. The project's locales and tables are its
// Localization Settings asset, a Resources asset (LocalizationSettings.asset) that lists them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Localization
{
    [Serializable]
    public struct LocaleIdentifier
    {
        [SerializeField] string m_Code;

        public LocaleIdentifier(string code) { m_Code = code; }

        public string Code => m_Code;
    }

    public class Locale : ScriptableObject
    {
        [SerializeField] LocaleIdentifier m_Identifier;

        public LocaleIdentifier Identifier => m_Identifier;

        public static Locale CreateLocale(string code)
        {
            var locale = CreateInstance<Locale>();
            locale.m_Identifier = new LocaleIdentifier(code);
            locale.name = code;
            return locale;
        }
    }

    /// <summary>
    /// A string of a table, in the selected locale; a missing entry reads as its key.
    /// </summary>
    [Serializable]
    public class LocalizedString
    {
        [SerializeField] string m_TableReference = "";
        [SerializeField] string m_TableEntryReference = "";

        public string GetLocalizedString() => Settings.LocalizationSettings.Lookup(m_TableReference, m_TableEntryReference);
    }
}

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public class TableEntryData
    {
        [SerializeField] internal string m_Key = "";
        [SerializeField] internal string m_Localized = "";
    }

    /// <summary>One table of a collection in one locale; each entry holds its key (Unity keeps the keys in a shared table).</summary>
    public class StringTable : ScriptableObject
    {
        [SerializeField] internal string m_TableCollectionName = "";
        [SerializeField] internal LocaleIdentifier m_LocaleId;
        [SerializeField] internal List<TableEntryData> m_TableData = new List<TableEntryData>();
    }
}

namespace UnityEngine.Localization.Settings
{
    [Serializable]
    public class AvailableLocales
    {
        [SerializeField] List<Locale> m_Locales = new List<Locale>();

        public List<Locale> Locales => m_Locales;

        public Locale GetLocale(string code) => Locales.FirstOrDefault(l => l != null && l.Identifier.Code == code);
    }

    /// <summary>The project's Localization Settings asset: its locales and string tables.</summary>
    public class LocalizationSettings : ScriptableObject
    {
        [SerializeField] AvailableLocales m_AvailableLocales = new AvailableLocales();
        [SerializeField] List<Tables.StringTable> m_StringTables = new List<Tables.StringTable>();

        static LocalizationSettings instance;
        static Locale selected;

        public static event Action<Locale> SelectedLocaleChanged;

        /// <summary>The project's settings asset, loaded at the first use (without one: no locales, no tables).</summary>
        static LocalizationSettings Instance => instance ??= Resources.Load<LocalizationSettings>("LocalizationSettings") ?? CreateInstance<LocalizationSettings>();

        public static AvailableLocales AvailableLocales => Instance.m_AvailableLocales;

        public static Locale SelectedLocale
        {
            get => selected ??= AvailableLocales.Locales.FirstOrDefault();
            set
            {
                if (selected == value) return;
                selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        internal static string Lookup(string table, string entry)
        {
            string code = SelectedLocale != null ? SelectedLocale.Identifier.Code : "";
            Tables.StringTable found = Instance.m_StringTables.FirstOrDefault(t => t.m_LocaleId.Code == code && t.m_TableCollectionName == table);
            Tables.TableEntryData data = found?.m_TableData.FirstOrDefault(e => e.m_Key == entry);
            return data != null ? data.m_Localized : entry ?? "";
        }

        internal static void Reset()
        {
            instance = null;
            selected = null;
            SelectedLocaleChanged = null;
        }
    }
}
