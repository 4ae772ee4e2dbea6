// Stand-in for Unity's Localization package (UnityEngine.Localization*): the selected locale and string tables per locale.
using System;
using System.Collections.Generic;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code)
        {
            Code = code;
        }

        public string Code { get; }

        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }

        public string LocaleName { get; set; }

        public static Locale CreateLocale(string code)
        {
            Locale locale = CreateInstance<Locale>();
            locale.Identifier = new LocaleIdentifier(code);
            locale.LocaleName = code;
            locale.name = code;
            return locale;
        }
    }

    [Serializable]
    public class LocalizedString
    {
        public LocalizedString() { }

        public LocalizedString(string tableReference, string entryReference)
        {
            TableReference = tableReference;
            TableEntryReference = entryReference;
        }

        public string TableReference { get; set; }

        public string TableEntryReference { get; set; }

        public string GetLocalizedString() => LocalizationSettings.StringDatabase.GetLocalizedString(TableReference, TableEntryReference);
    }
}

namespace UnityEngine.Localization.Tables
{
    public class StringTableEntry
    {
        internal StringTableEntry(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }

        public string Value { get; set; }

        public string LocalizedValue => Value;
    }

    public class StringTable : ScriptableObject
    {
        private readonly Dictionary<string, StringTableEntry> _entries = new Dictionary<string, StringTableEntry>();

        public StringTableEntry AddEntry(string key, string localized)
        {
            var entry = new StringTableEntry(key, localized);
            _entries[key] = entry;
            return entry;
        }

        public StringTableEntry GetEntry(string key) => key != null && _entries.TryGetValue(key, out StringTableEntry entry) ? entry : null;
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalizedStringDatabase
    {
        private readonly Dictionary<string, StringTable> _tables = new Dictionary<string, StringTable>();

        // The table of that name for the given locale (the selected one when null), made on first use.
        public StringTable GetTable(string tableReference, Locale locale = null)
        {
            // Tables are keyed by locale code plus table name and start empty. Unity loads tables
            // from the project's assets, so entries exist here only after AddEntry.
            string key = (locale ?? LocalizationSettings.SelectedLocale)?.Identifier.Code + "/" + tableReference;
            if (!_tables.TryGetValue(key, out StringTable table) || table == null)
            {
                table = ScriptableObject.CreateInstance<StringTable>();
                table.name = tableReference;
                _tables[key] = table;
            }
            return table;
        }

        public string GetLocalizedString(string tableReference, string tableEntryReference, Locale locale = null)
        {
            StringTableEntry entry = GetTable(tableReference, locale).GetEntry(tableEntryReference);
            return entry != null ? entry.LocalizedValue : "No translation found for '" + tableEntryReference + "' in " + tableReference;
        }
    }

    public static class LocalizationSettings
    {
        private static Locale _selectedLocale;

        public static event Action<Locale> SelectedLocaleChanged;

        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();

        // English until the host or the game picks another locale.
        public static Locale SelectedLocale
        {
            get
            {
                if (_selectedLocale == null)
                {
                    _selectedLocale = Locale.CreateLocale("en");
                }
                return _selectedLocale;
            }
            set
            {
                if (_selectedLocale == value)
                {
                    return;
                }
                _selectedLocale = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }
    }
}
