/*
 * Wraps a NewTranslator built for the WinAgent module and gives static lookup of localized strings
 * by key, with or without format arguments.
 */
using System;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;

namespace WinAgent
{
    class WALocalization
    {
        /// <summary>
        /// This is the participant part of the name of a string in a dll
        /// </summary>
        private const string m_moduleName = "WinAgent";

        #region Translator
        /// <summary>
        /// This is the translator that will be used to fetch the string
        /// </summary>
        private static NewTranslator m_translator = null;

        /// <summary>
        /// WALocalization constructor
        /// </summary>
        static WALocalization()
        {
            // Runs once on first use of the class, so MigratorConfig.LocaleDirectory must be set
            // before the first GetString call; later changes to it are not picked up.
            string locDir = MigratorConfig.LocaleDirectory;
            m_translator = new NewTranslator(locDir, m_moduleName);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the string that is in the specific key without formatting
        /// </summary>
        /// <param name="key">The participant key part</param>
        /// <returns>The string</returns>
        public static string GetString(string key)
        {
            return m_translator.GetString(key);
        }

        /// <summary>
        /// Gets the string that is in the specific key without formatting
        /// </summary>
        /// <param name="key">The participant key part</param>
        /// <param name="objects">The formatting parameters</param>
        /// <returns>The formatted string</returns>
        public static string GetString(string key, params Object[] objects)
        {
            // Formats the translated text with the given arguments; a call that passes only a key
            // binds to the other overload.
            return m_translator.Format(key, objects);
        }
        #endregion
    }
}
