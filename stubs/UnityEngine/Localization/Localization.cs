// Stand-in for Unity's Localization package (UnityEngine.Localization): locales, the selected one,
// and localized strings read from string tables that the host or a test fills.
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
    /// A string of a table, in the selected locale. The stand-in's tables are
    /// LocalizationSettings.StringTables; a missing entry reads as its key.
    /// </summary>
    [Serializable]
    public class LocalizedString
    {
        [SerializeField] string m_TableReference = "";
        [SerializeField] string m_TableEntryReference = "";

        public string GetLocalizedString() => Settings.LocalizationSettings.Lookup(m_TableReference, m_TableEntryReference);
    }
}

namespace UnityEngine.Localization.Settings
{
    public class AvailableLocales
    {
        public List<Locale> Locales { get; } = new List<Locale>();

        public Locale GetLocale(string code) => Locales.FirstOrDefault(l => l != null && l.Identifier.Code == code);
    }

    public static class LocalizationSettings
    {
        static Locale selected;
        static AvailableLocales available;

        /// <summary>The stand-in's string tables: locale code, table name, entry key → text.</summary>
        public static readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> StringTables =
            new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

        public static event Action<Locale> SelectedLocaleChanged;

        /// <summary>The locales of the project (English unless the host or a test adds others).</summary>
        public static AvailableLocales AvailableLocales
        {
            get
            {
                if (available == null)
                {
                    available = new AvailableLocales();
                    Locale en = Locale.CreateLocale("en");
                    en.name = "English (en)";
                    available.Locales.Add(en);
                }
                return available;
            }
        }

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
            if (StringTables.TryGetValue(code, out var tables) && tables.TryGetValue(table ?? "", out var entries) && entries.TryGetValue(entry ?? "", out string text))
            {
                return text;
            }
            return entry ?? "";
        }

        internal static void Reset()
        {
            selected = null;
            available = null;
            StringTables.Clear();
            SelectedLocaleChanged = null;
        }
    }
}
