// Part of the plain stand-in for the Unity engine, not Unity: the Localization package, over CSV string tables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine.Localization.Settings;

namespace UnityEngine.Localization
{
    public class Locale
    {
        /// <summary>Unity's form, e.g. "English (en)".</summary>
        public string LocaleName { get; internal set; }
        public LocaleIdentifier Identifier { get; internal set; }
    }

    public struct LocaleIdentifier
    {
        public string Code { get; internal set; }
    }

    [Serializable]
    public class LocalizedString
    {
        internal readonly string table, key;

        public LocalizedString(string tableReference, string entryReference)
        {
            table = tableReference;
            key = entryReference;
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    /// <summary>
    /// String tables are "&lt;TableName&gt;.csv" files in Host.LocalizationFolder: the key first, then one
    /// column per locale headed with its LocaleName. The first table's header gives AvailableLocales.
    /// </summary>
    public static class LocalizationSettings
    {
        private static Dictionary<string, Dictionary<string, string[]>> tables;
        private static readonly Dictionary<string, string[]> headers = new Dictionary<string, string[]>();
        private static readonly LocalesProvider locales = new LocalesProvider();
        private static Locale selected;

        public static LocalesProvider AvailableLocales { get { Load(); return locales; } }
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();

        /// <summary>A change relocalizes every enabled LocalizeStringEvent.</summary>
        public static Locale SelectedLocale
        {
            get { Load(); return selected; }
            set
            {
                Load();
                if (selected == value) return;
                selected = value;
                foreach (Component c in Host.components.ToArray())
                    if (c is Components.LocalizeStringEvent { live: true } e) e.RefreshString();
            }
        }

        internal static void Reset()
        {
            tables = null;
            headers.Clear();
            locales.Locales.Clear();
            selected = null;
        }

        internal static string GetString(string table, string key)
        {
            Load();
            if (selected != null && tables.TryGetValue(table, out var rows) && rows.TryGetValue(key, out string[] row))
            {
                int column = Array.IndexOf(headers[table], selected.LocaleName);
                if (column > 0 && column < row.Length) return row[column];
            }
            return "No translation found for '" + key + "' in " + table;
        }

        private static void Load()
        {
            if (tables != null) return;
            tables = new Dictionary<string, Dictionary<string, string[]>>();
            string folder = Host.LocalizationFolder;
            if (folder == null || !Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, "*.csv").OrderBy(f => f, StringComparer.Ordinal))
            {
                List<string[]> rows = ReadCsv(File.ReadAllText(file));
                if (rows.Count == 0) continue;
                string name = Path.GetFileNameWithoutExtension(file);
                headers[name] = rows[0];
                tables[name] = rows.Skip(1).Where(r => r.Length > 0).GroupBy(r => r[0]).ToDictionary(g => g.Key, g => g.First());
                if (locales.Locales.Count > 0) continue;
                foreach (string localeName in rows[0].Skip(1))
                {
                    int open = localeName.LastIndexOf('('), close = localeName.LastIndexOf(')');
                    string code = open >= 0 && close > open ? localeName.Substring(open + 1, close - open - 1) : localeName;
                    locales.Locales.Add(new Locale { LocaleName = localeName, Identifier = new LocaleIdentifier { Code = code } });
                }
            }
            selected = locales.Locales.FirstOrDefault();
        }

        /// <summary>RFC 4180: quoted fields may hold commas, doubled quotes and line breaks.</summary>
        private static List<string[]> ReadCsv(string text)
        {
            var rows = new List<string[]>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"') field.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
                else if (c == '\n' || c == '\r')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(field.ToString());
                    field.Clear();
                    if (row.Count > 1 || row[0].Length > 0) rows.Add(row.ToArray());
                    row.Clear();
                }
                else field.Append(c);
            }
            row.Add(field.ToString());
            if (row.Count > 1 || row[0].Length > 0) rows.Add(row.ToArray());
            return rows;
        }
    }

    public class LocalesProvider
    {
        /// <summary>In the order of the string table's header columns.</summary>
        public List<Locale> Locales { get; } = new List<Locale>();
    }

    public class LocalizedStringDatabase
    {
        /// <summary>
        /// The handle comes back already complete, with Result set by a direct table lookup,
        /// whereas in Unity it can still be in progress while the tables load.
        /// </summary>
        public ResourceManagement.AsyncOperations.AsyncOperationHandle<string> GetLocalizedStringAsync(string tableReference, string tableEntryReference) =>
            new ResourceManagement.AsyncOperations.AsyncOperationHandle<string>(LocalizationSettings.GetString(tableReference, tableEntryReference));
    }
}

namespace UnityEngine.Localization.Components
{
    /// <summary>Writes the localized text into the TextMeshProUGUI on its object, and again at each locale change.</summary>
    public class LocalizeStringEvent : MonoBehaviour
    {
        [SerializeField] private LocalizedString m_StringReference;

        /// <summary>Null stops the updates.</summary>
        public LocalizedString StringReference
        {
            get => m_StringReference;
            set
            {
                m_StringReference = value;
                RefreshString();
            }
        }

        private void OnEnable() => RefreshString();

        internal void RefreshString()
        {
            TextMeshProUGUI text = GetComponent<TextMeshProUGUI>();
            // Unity's component raises its OnUpdateString event with the string instead, and
            // another listener sets the text; this stub writes to the TextMeshProUGUI itself.
            if (m_StringReference != null && text != null) text.text = LocalizationSettings.GetString(m_StringReference.table, m_StringReference.key);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>Lookups are synchronous, so a Completed callback runs as soon as it is subscribed.</summary>
    public struct AsyncOperationHandle<TObject>
    {
        internal AsyncOperationHandle(TObject result) => Result = result;

        public TObject Result { get; }

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                try { value(this); }
                catch (Exception e) { Debug.LogException(e); }
            }
            // Empty here, because add runs the handler once at once and never stores it, so there
            // is nothing to remove.
            remove { }
        }
    }
}
