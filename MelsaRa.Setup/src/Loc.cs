/*
 * The setup's texts. They come from Strings.resx (English, the neutral language) and from a
 * satellite assembly per translated language; a key missing in the chosen language falls back to
 * English. "%Company%" in a text stands for CompanyName, which the bundle may set.
 */
using System;
using System.Globalization;
using System.Resources;

[assembly: NeutralResourcesLanguage("en")]

namespace MelsaRa.Setup
{
    public static class Loc
    {
        private const string NeutralLanguage = "en";
        private const string CompanyToken = "%Company%";
        private static readonly ResourceManager Resources = new ResourceManager("MelsaRa.Setup.Strings", typeof(Loc).Assembly);

        public static CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;

        public static string CompanyName { get; set; } = "MelsaRa";

        /// <summary>
        /// The culture named by "/lang NAME" on the command line, or else the user's UI culture. An
        /// unknown name is logged and ignored.
        /// </summary>
        public static CultureInfo SelectCulture(string[] args, Action<string> log)
        {
            for (int i = 0; i + 1 < args.Length; i++)
            {
                string name = args[i].TrimStart('/', '-');
                if (name.Length == args[i].Length || !name.Equals("lang", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    var culture = CultureInfo.GetCultureInfo(args[i + 1]);
                    log("Language from the command line: " + culture.Name);
                    return culture;
                }
                catch (CultureNotFoundException)
                {
                    log("Unknown language '" + args[i + 1] + "' on the command line, ignored.");
                }
            }

            return CultureInfo.CurrentUICulture;
        }

        /// <summary>
        /// The text in Culture, or the key itself when no language has it.
        /// </summary>
        public static string Get(string key)
        {
            return TryGet(key) ?? key;
        }

        /// <summary>
        /// The text in Culture, or null when no language has it.
        /// </summary>
        public static string TryGet(string key)
        {
            return Resources.GetString(key, Culture)?.Replace(CompanyToken, CompanyName);
        }

        public static string Format(string key, params object[] args)
        {
            return String.Format(Culture, Get(key), args);
        }

        /// <summary>
        /// True when Culture's own language has the text, not only the English fallback.
        /// </summary>
        public static bool IsTranslated(string key)
        {
            // Once a lookup in an untranslated culture has fallen back, the resource manager keeps
            // the English set under that culture too, so that set does not count as a translation.
            var neutral = Resources.GetResourceSet(CultureInfo.InvariantCulture, true, false);
            for (var culture = Culture; !String.IsNullOrEmpty(culture.Name); culture = culture.Parent)
            {
                if (culture.TwoLetterISOLanguageName == NeutralLanguage)
                {
                    return TryGet(key) != null;
                }

                var set = Resources.GetResourceSet(culture, true, false);
                if (set != null && set != neutral && set.GetString(key) != null)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
