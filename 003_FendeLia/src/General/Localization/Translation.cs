/*
 * Looks up display text for IDs in an embedded CSV resource, named translations.csv with an
 * optional prefix. Column 0 is the ID, and columns 1 to 5 hold the de, en, hu, nl and ru texts.
 * The current language's table is loaded on the first lookup through a Lazy wrapper, and
 * SetLanguage and SetFilePrefix swap in a new wrapper so the next lookup reloads. The resource is
 * searched in several assemblies in a fixed order. A lookup failure returns the ID itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FendeLia.General.Helper;
using FendeLia.General.Logging;

namespace FendeLia.General.Localization
{
    public static class Translation
    {
        private const string FILENAME = "translations.csv";
        private const char SEPARATOR = ';';

        /// <summary>
        /// Translations dictionary which maps unit name ids to the language specific text
        /// </summary>
        private static Dictionary<string, string> translation => _translation.Value;
        /// <summary>
        /// Example: SetFilePrefix("lab") yields "lab-translations.csv". With no prefix the name
        /// stays translations.csv.
        /// </summary>
        private static string Filename => fileprefix + FILENAME;

        /// <summary>
        /// Sprache für die Übersetzung von Untersuchungen: de/en/hu/nl/ru
        /// </summary>
        private static string lang = "de";

        private static readonly Dictionary<string, int> LangColumnMapping = new Dictionary<string, int>
        {
            { "de", 1 }, { "en", 2 }, { "hu", 3 }, { "nl", 4 }, { "ru", 5 }
        };

        /// <summary>
        /// With the default thread-safety mode, Lazy builds the table once even under concurrent
        /// first calls. If the factory throws, Lazy keeps that exception and rethrows it on every
        /// access until a setter replaces the wrapper.
        /// </summary>
        private static Lazy<Dictionary<string, string>> _translation = new Lazy<Dictionary<string, string>>(() => ReadCsvIntoDictionary(LangColumnMapping[lang]));
        private static string fileprefix = "";

        /// <summary>
        /// Example: the row "x;Hallo;Hello" read for en, which is column 2, maps x to Hello.
        /// </summary>
        private static Dictionary<string, string> ReadCsvIntoDictionary(int column = 1)
        {
            var lines = ReadLinesOfEmbeddedFile(Filename).Select((l) => new {line = l, columns = l.Split(SEPARATOR)});
            try
            {
                // Duplicate keys and rows with too few columns both throw here and are wrapped.
                // The resource read above runs outside the try, so a missing resource is not
                // wrapped.
                return lines.ToDictionary(e => e.columns[0], e => e.columns[column]);
            }
            catch (Exception e)
            {
                throw new Exception(
                    "Language file could not be parsed, possible duplicate key entries.", e);
            }
        }

        public static string GetTranslationForId(string id)
        {
            try
            {
                // A missing key or a blank cell falls back to the ID, so an empty cell never
                // displays as nothing.
                if (translation.ContainsKey(id) && !string.IsNullOrWhiteSpace(translation[id]))
                {
                    return translation[id];
                }
                else
                {
                    Logger.V("No translation (" + lang + ") for: " + id, nameof(Translation));
                    return id; // for convenience return the unit name id, so at least that is displayed
                }
            }
            catch (Exception e)
            {
                // Reached when the table cannot be loaded or the ID is null. In that case the
                // warning repeats on every lookup, because the failed Lazy keeps rethrowing.
                Logger.W($"Cannot find translation for ID {id} (language {lang}) due to {e.Message}", nameof(Translation));
                return id; // for convenience return the unit name id, so at least that is displayed
            }
        }

        public static string T(string id)
        {
            return GetTranslationForId(id);
        }

        public static void SetLanguage(string id)
        {
            // Codes are matched case-sensitively against the mapping keys, so "DE" is rejected.
            if (!LangColumnMapping.ContainsKey(id))
            {
                // Sprache wird nicht unterstützt, bzw. ist ein Fehler im Code, daher explizites Fehlschlagen + Programmabbruch
                throw new Exception(
                    $"Language {id} is not supported, use one of " + string.Join(",", LangColumnMapping.Keys));
            }

            lang = id;
            // The factory reads lang only when it runs, so the table loads for whatever language
            // is current at the first lookup.
            _translation = new Lazy<Dictionary<string, string>>(() => ReadCsvIntoDictionary(LangColumnMapping[lang]));
        }

        public static void SetFilePrefix(string prefix)
        {
            prefix ??= "";
            // A null or empty prefix adds no dash.
            fileprefix = prefix + (prefix.Length > 0 ? "-" : "");
            _translation = new Lazy<Dictionary<string, string>>(() => ReadCsvIntoDictionary(LangColumnMapping[lang]));
        }

        public static string GetLanguage()
        {
            return lang;
        }

        /// <summary>
        /// Reads the whole resource into memory. The using block disposes the reader and its
        /// resource stream.
        /// </summary>
        private static string[] ReadLinesOfEmbeddedFile(string filename)
        {
            List<string> lines = new List<string>();
            using (StreamReader sr = new StreamReader(GetResourceStream(filename)))
            {
                String line;
                // Read lines from the file until the end of
                // the file is reached.
                while ((line = sr.ReadLine()) != null)
                {
                    lines.Add(line);
                }
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Tries the entry assembly, then the helper's assemblies in the order returned, then the
        /// calling and executing assemblies. The first stream found wins, so a same-named resource
        /// in a later assembly is hidden.
        /// </summary>
        private static Stream GetResourceStream(string filename)
        {
            // A process without a managed entry assembly goes straight to the other assemblies.
            var assemblyRes = Assembly.GetEntryAssembly() is Assembly entryAssembly ? GetResourceFromAssembly(entryAssembly, filename) : null;

            Assembly[] assemblies = AssemblyHelper.GetCallingLcAssemblies();
            // The loop keeps running after a hit, but the null check stops any further lookups.
            foreach (Assembly assembly in assemblies)
            {
                if (assemblyRes == null)
                {
                    assemblyRes = GetResourceFromAssembly(assembly, filename);
                }
            }

            if (assemblyRes == null)
            {
                assemblyRes = GetResourceFromAssembly(Assembly.GetCallingAssembly(), filename);
            }

            if (assemblyRes == null)
            {
                assemblyRes = GetResourceFromAssembly(Assembly.GetExecutingAssembly(), filename);
            }

            if (assemblyRes == null)
            {
                Logger.E("Cannot load resource file for translation");
                throw new Exception("Resource file " + filename + " cannot be found/loaded, check that the translation file is in the correct assembly ("
                                    + "calling-lc:" + string.Join(", ", assemblies.Select(a => a.FullName)) + ";"
                                    + "calling:" + Assembly.GetCallingAssembly().FullName + ";"
                                    + "executing:" + Assembly.GetExecutingAssembly().FullName + "entry: "
                                    + Assembly.GetEntryAssembly()?.FullName +
                                    ") and marked as embedded resource.");
            }

            return assemblyRes;
        }

        private static Stream GetResourceFromAssembly(Assembly assemblyContainingResource, string filename)
        {
            try
            {
                // Matches the whole name or its last part after a '.', so "translations.csv" does
                // not match "lab-translations.csv"; First throws when nothing matches, which
                // becomes null.
                string resname = assemblyContainingResource.GetManifestResourceNames()
                            .First(n => n == filename || n.EndsWith("." + filename));
                return assemblyContainingResource.GetManifestResourceStream(resname);
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }
}
