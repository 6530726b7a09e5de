/*
 * Keeps a message table for one module. It resolves a culture, picks the module's XML file for
 * that culture or for en-US, preloads its keyword/phrase entries into a case-insensitive
 * dictionary and serves lookups from it. On a miss it scans the culture file and then the en-US
 * file, caching whatever it finds. Format turns a key into a formatted message, and when no
 * translation exists it builds a readable key-plus-arguments string instead of failing. Instances
 * share no state; each one reads its own files.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Threading;
using System.Collections.Specialized;

namespace ForeignMigratorCore
{
    public class NewTranslator
    {
        const string m_defaultCulture = "en-US";
        const string m_Suffix = ".xml";
        const string m_ns = "";
        const string m_entry = "entry";
        const string m_keyword = "keyword";
        const string m_phrase = "phrase";
        const string m_comment = "comment";

        /// <summary>
        /// Holds the culture file if it exists, otherwise the en-US file; it equals
        /// m_defaultLocaleFile exactly when that fallback was taken or the culture is en-US.
        /// </summary>
        private readonly string m_localeFile = null;
        private readonly string m_defaultLocaleFile = null;
        private readonly string m_culture = null;
        private readonly string m_modulePath = null;
        private readonly string m_moduleName = null;

        private readonly bool m_useDefaultCulture = false;

        /// <summary>
        /// Passing no culture makes it come from the app setting or the current thread's UI
        /// culture.
        /// </summary>
        public NewTranslator(string modulePath, string moduleName) : this(modulePath, null, moduleName) { }

        private NewTranslator(string modulePath, string culture, string moduleName)
        {
            if (modulePath == null || modulePath == String.Empty)
                throw new ArgumentException("modulePath");

            if (moduleName == null || moduleName == String.Empty)
                throw new ArgumentException("moduleName");

            string settingsValue = null;
            try
            {
                // LogUseDefaultCulture must parse with bool.Parse ("true" or "false", any case); a
                // missing or invalid value only logs a warning and leaves the flag false.
                settingsValue = System.Configuration.ConfigurationSettings.AppSettings["LogUseDefaultCulture"];
                if (settingsValue == null || settingsValue == string.Empty)
                    Logger.Logger.Warning("Unable to parse 'LogUseDefaultCulture' settings value from application configuration file", "Settings value is null or empty string");
                else
                    m_useDefaultCulture = bool.Parse(settingsValue);
            }
            catch (Exception)
            {
                Logger.Logger.Warning("Unable to parse 'LogUseDefaultCulture' settings value from application configuration file", "Settings value is " + settingsValue);
            }

            m_modulePath = modulePath;
            m_moduleName = moduleName;
            m_culture = culture;

            // When the setting is true, en-US is used whatever the thread culture is.
            if (m_useDefaultCulture)
            {
                m_culture = m_defaultCulture;
            }
            else
            {
                if (m_culture == null || m_culture == string.Empty)
                {
                    m_culture = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
                    // The invariant culture has an empty name, so a thread running under it also
                    // ends up with en-US.
                    if (m_culture == null || m_culture == string.Empty)
                    {
                        m_culture = m_defaultCulture;
                    }
                }
            }

            string defaultCulture = Path.Combine(m_modulePath, m_defaultCulture);
            string culturePath = Path.Combine(m_modulePath, m_culture);

            // Example: module path M, module Core and culture de-DE give M\de-DE\Core.xml, with
            // M\en-US\Core.xml as the default file.
            m_localeFile = Path.Combine(culturePath, m_moduleName + m_Suffix);
            m_defaultLocaleFile = Path.Combine(defaultCulture, m_moduleName + m_Suffix);

            // A missing culture file switches to the en-US path, which also makes loadString skip
            // its second search because both paths are then equal.
            if (!FileUtils.IsFileExists(m_localeFile))
            {
                m_localeFile = Path.Combine(defaultCulture, m_moduleName + m_Suffix);
            }
            // m_messages is set by a field initializer, so it already exists when this constructor
            // body runs.
            readLanguageFiles(m_localeFile);
        }

        /// <summary>
        /// Streams the file and pairs the text of each keyword element with the text of its phrase
        /// element, storing the pair when the enclosing entry element closes. Element names are
        /// compared literally, so a prefixed or differently cased name is not recognised, and only
        /// a Text node counts, so an empty element contributes nothing.
        /// </summary>
        private void readLanguageFiles(string lanuageFile)
        {
            // A missing file leaves the dictionary empty, so every key goes through loadString.
            if (!File.Exists(lanuageFile))
                return;

            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(lanuageFile);
                reader.XmlResolver = null;
                string keyword = null;
                string phrase = null;

                bool readWord = false;
                bool readPhrase = false;
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.Name == m_keyword)
                                readWord = true;
                            else if (reader.Name == m_phrase)
                                readPhrase = true;
                            break;
                        case XmlNodeType.Text:
                            if (readWord)
                            {
                                keyword = reader.Value;
                                readWord = false;
                            }
                            if (readPhrase)
                            {
                                phrase = reader.Value;
                                readPhrase = false;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            if (reader.Name == m_entry)
                            {
                                try
                                {
                                    // StringDictionary lower-cases keys, so keywords that differ
                                    // only in case collide. A duplicate, or an entry without a
                                    // keyword (a null key raises ArgumentNullException, which is
                                    // an ArgumentException), is logged and not stored.
                                    m_messages.Add(keyword, phrase);
                                    keyword = null;
                                    phrase = null;
                                }
                                catch (ArgumentException)
                                {
                                    Logger.Logger.Warning(String.Format(
                                        "An entry with the same key already exist. Keyword: \"{0}\". Phrase: \"{1}\". File: {2}",
                                            keyword, phrase, lanuageFile), String.Empty);
                                }
                            }
                            break;
                    }
                }
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

        /// <summary>
        /// Returns the cached phrase, or else searches the files through loadString and caches a
        /// hit. A key found nowhere is returned unchanged and not cached, so each later request for
        /// it searches and logs again. If the search throws, the exception goes to
        /// Msc.HandleException and the key is returned.
        /// </summary>
        public string GetString(string key)
        {
            if (m_messages.ContainsKey(key))
                return m_messages[key];

            string ret = key;
            try
            {
                ret = loadString(key);
                if (ret == null)
                    return key;
                m_messages.Add(key, ret);
            }
            catch (Exception err)
            {
                Msc.HandleException(err, false, true);
            }
            return ret;
        }

        private StringDictionary m_messages = new StringDictionary();

        /// <summary>
        /// A pattern equal to the key means no translation was found, so the plain form is built
        /// instead of formatting the key; a translation identical to its key is treated the same
        /// way. Any exception, including FormatException from a pattern whose placeholders don't
        /// fit the arguments, also falls back to the plain form.
        /// </summary>
        public string Format(string key, params object[] objects)
        {
            if (key == null) return string.Empty;
            try
            {
                string pattern = GetString(key);
                return pattern != key ? string.Format(pattern, objects) : getPlainString(key, objects);
            }
            catch
            {
                return getPlainString(key, objects);
            }
        }

        /// <summary>
        /// Example: key ERR_X with arguments 5 and null gives "ERR_X ({0} = 5, {1} =
        /// &lt;NullReference&gt;)", and with no arguments it gives "ERR_X ()".
        /// </summary>
        private string getPlainString(string key, params object[] objects)
        {
            if (key == null) return string.Empty;
            StringBuilder sb = new StringBuilder(key);
            sb.Append(" (");
            for (int i = 0; objects != null && i < objects.Length; i++)
            {
                if (i > 0)
                    sb.Append(", ");
                // Doubled braces write a literal {n}, so the output shows which placeholder each
                // value belonged to.
                sb.AppendFormat("{{{0}}} = ", i);
                sb.Append(objects[i] == null ? "<NullReference>" : objects[i]);
            }
            sb.Append(')');
            return sb.ToString();
        }

        /// <summary>
        /// Searches the chosen file, then the en-US file only when the two paths differ. Each miss
        /// logs an error naming the culture searched, so a key missing from two distinct files logs
        /// twice.
        /// </summary>
        private string loadString(string key)
        {
            string ret = findInFile(this.m_localeFile, key);

            if (ret == null)
            {
                string message = string.Format("Cannot find phrase with key: '{0}'. For module: '{1}' and culture '{2}'", key, m_moduleName, m_culture);
                Logger.Logger.Error(message);
                if (m_localeFile != m_defaultLocaleFile)
                {
                    ret = findInFile(this.m_defaultLocaleFile, key);

                    if (ret == null)
                    {
                        message = string.Format("Cannot find phrase with key: '{0}'. For module: '{1}' and culture '{2}'", key, m_moduleName, m_defaultCulture);
                        Logger.Logger.Error(message);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the text of the first phrase element that follows a keyword whose text equals
        /// the key, or null. This comparison is case-sensitive, unlike the dictionary lookup. The
        /// last keyword seen stays set across entries, so a phrase without a keyword of its own is
        /// matched against the previous entry's keyword.
        /// </summary>
        private string findInFile(string lanuageFile, string key)
        {
            if (!File.Exists(lanuageFile))
                return null;

            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(lanuageFile);
                reader.XmlResolver = null;
                string keyword = null;

                bool readWord = false;
                bool readPhrase = false;
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.Name == m_keyword)
                                readWord = true;
                            else if (reader.Name == m_phrase && key == keyword)
                                readPhrase = true;
                            break;
                        case XmlNodeType.Text:
                            if (readWord)
                            {
                                keyword = reader.Value;
                                readWord = false;
                            }
                            if (readPhrase)
                            {
                                // Returning from inside the try still runs the finally block, so
                                // the reader is closed.
                                return reader.Value;
                            }
                            break;
                    }
                }
                return null;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }
    }
}
