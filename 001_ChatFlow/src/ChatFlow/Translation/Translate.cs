using System;

namespace ChatFlow.Translation
{
    /// <summary>
    /// Short calls for the strings of the language in use.
    /// </summary>
    internal static class Translate
    {
        public static string T(string section, string key)
        {
            return TranslationManager.Translate(section, key);
        }

        /// <summary>
        /// The key in any section.
        /// </summary>
        public static string T(string key)
        {
            return TranslationManager.Translate(null, key);
        }

        /// <summary>
        /// With newLines, the \n of the language file become line breaks.
        /// </summary>
        public static string T(string section, string key, bool newLines)
        {
            string text = T(section, key);
            return newLines ? text.Replace("\\n", Environment.NewLine) : text;
        }
    }
}
