using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;

namespace EasyCapture
{
    /// <summary>
    /// Tiny localisation helper. Strings live in embedded JSON resources (EasyCapture.Lang.{es,en}.json)
    /// and are looked up by key with positional {0} formatting.
    ///
    /// Language choice follows a preference: "auto" (follow Windows UI culture,
    /// defaulting to English), "en" or "es".
    /// </summary>
    internal static class L
    {
        public static event Action Changed;

        public static readonly string[] Available = { "es", "en" };
        private const string Fallback = "en";

        /// <summary>Effective language code ("es" or "en").</summary>
        public static string Current { get; private set; } = Fallback;
        /// <summary>The raw setting value: "auto", "en" or "es".</summary>
        public static string Preference { get; private set; } = "auto";
        /// <summary>Culture used for number formatting (matches Current).</summary>
        public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en-GB");

        /// <summary>
        /// Language codes match regardless of case, while keys inside each table are
        /// case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _tables =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Map a Windows UI language tag to one of the supported codes.
        /// Supported tags fold onto their two-letter subtag; anything unsupported becomes
        /// English rather than following another OS language that may have no bundle.
        /// </summary>
        public static string DetectWindowsLanguage(CultureInfo ui = null)
        {
            ui = ui ?? CultureInfo.CurrentUICulture;
            string two = ui.TwoLetterISOLanguageName;   // "es-ES" -> "es", "en-US" -> "en"
            return string.Equals(two, "es", StringComparison.OrdinalIgnoreCase) ? "es" : Fallback;
        }

        /// <summary>Apply a preference ("auto", "en", "es"). Raises Changed when the effective language changes.</summary>
        public static void SetPreference(string pref)
        {
            pref = (pref ?? "auto").ToLowerInvariant();
            // Any unrecognised value, including an empty string, is treated as "auto".
            if (pref != "es" && pref != Fallback) pref = "auto";
            Preference = pref;

            // Under "auto" the Windows language is read again on every call, so calling this again
            // with "auto" picks up an OS language change.
            string cur = pref == "auto" ? DetectWindowsLanguage() : pref;
            // Changed fires only when the effective code differs, so switching between "auto" and
            // an explicit code that resolves to the same language raises no event.
            bool changed = cur != Current;
            Current = cur;
            // Number formatting follows Current, so "es" formats 1234.5 as "1234,5" while "en"
            // gives "1234.5".
            Culture = CultureInfo.GetCultureInfo(cur == "es" ? "es-ES" : "en-GB");
            if (changed) Changed?.Invoke();
        }

        /// <summary>Translate a key, substituting {0} {1} .... Falls back to English, then to the key itself.</summary>
        public static string T(string key, params object[] args)
        {
            // Each step of the chain can miss, so a key absent from both tables comes back as the
            // key itself rather than null.
            string s = Lookup(Current, key) ?? Lookup(Fallback, key) ?? key;
            if (args == null || args.Length == 0) return s;
            // A translation whose placeholders do not match the arguments is returned unformatted
            // instead of throwing into the caller.
            try { return string.Format(Culture, s, args); }
            catch (FormatException) { return s; }
        }

        public static bool Has(string lang, string key) => Lookup(lang, key) != null;

        /// <summary>Read-only view of one language's table.</summary>
        public static IReadOnlyDictionary<string, string> Table(string lang)
        {
            EnsureLoaded(lang);
            // The lookup above guarantees an entry for lang, so this indexer never throws for a
            // missing language.
            return _tables[lang];
        }

        private static string Lookup(string lang, string key)
        {
            EnsureLoaded(lang);
            return _tables[lang].TryGetValue(key, out string s) ? s : null;
        }

        private static void EnsureLoaded(string lang)
        {
            // Each language is loaded at most once, and a missing or unreadable resource is cached
            // as an empty table, so failed lookups are not retried on every call.
            if (_tables.ContainsKey(lang)) return;
            var dict = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // Resource names are case-sensitive while table keys are not, so the name uses the
                // lower-case code that the resources carry.
                string res = "EasyCapture.Lang." + lang.ToLowerInvariant() + ".json";
                using (Stream st = asm.GetManifestResourceStream(res))
                    if (st != null) dict = Parse(st);
            }
            catch { /* leave empty -> fall back to English / raw key */ }
            _tables[lang] = dict;
        }

        /// <summary>Parse a flat {"key":"value"} JSON document using the .NET Framework DCJS dictionary format.</summary>
        public static Dictionary<string, string> Parse(Stream s)
        {
            var ser = new DataContractJsonSerializer(
                typeof(Dictionary<string, string>),
                new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            var d = (Dictionary<string, string>)ser.ReadObject(s);
            // A JSON null document yields an empty table, and the copy makes key lookup ordinal
            // whatever comparer the serializer used.
            return new Dictionary<string, string>(d ?? new Dictionary<string, string>(), StringComparer.Ordinal);
        }
    }
}
