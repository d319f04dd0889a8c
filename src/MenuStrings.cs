/*
 * Loads a JSON table embedded in the assembly once, on first use, and answers label lookups in the
 * current UI language, falling back to English. It also turns raw action names into display names
 * through an alias table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;

namespace Telrilio.Helper {
    sealed class MenuStrings {
        static readonly MenuStrings strings = Read();
        public Dictionary<string, string> aliases;
        public Dictionary<string, Dictionary<string, string>> labels;

        static MenuStrings Read() {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PetMenuStrings"))
            using (StreamReader reader = new StreamReader(stream)) return new JavaScriptSerializer().Deserialize<MenuStrings>(reader.ReadToEnd());
        }

        internal static string Text(string key) {
            Dictionary<string, string> language;
            string code = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // Any language without its own table uses the "en" table, and the indexer throws if
            // the key is absent.
            return (strings.labels.TryGetValue(code, out language) ? language : strings.labels["en"])[key];
        }
        internal static string ActionName(string name, int number) {
            // The name is normalized, lowercased and stripped of all non-letter, non-digit
            // characters, so "Walk_2" becomes "walk2".
            string normalized = System.Text.RegularExpressions.Regex.Replace(name.Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant(), @"[^\p{L}\p{N}]", "");
            string key;
            // The alias lookup is tried first on that form and then with trailing digits removed
            // ("walk"). If both miss, a numbered generic label is used.
            if (strings.aliases.TryGetValue(normalized, out key) || strings.aliases.TryGetValue(System.Text.RegularExpressions.Regex.Replace(normalized, @"\d+$", ""), out key)) return Text(key);
            return string.Format(Text("originalActionNumber"), number);
        }
    }
}
