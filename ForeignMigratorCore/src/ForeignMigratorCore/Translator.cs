/*
 * Translates user-facing message strings using one XML locale file per UI culture, read from a
 * folder named after the culture under the application base directory. Format splits an optional
 * id prefix off the message at the first colon. It looks the id up among namespaced "exact"
 * elements, then the remaining text among "common" elements, and falls back to the untranslated
 * text before applying String.Format. Loaded documents are cached in a static table keyed by
 * culture name and shared by every caller, so after the first lookup for a culture its document is
 * reused.
 */
using System;
using System.Xml;
using System.Collections;

namespace ForeignMigratorCore
{
    public class Translator
    {
        // Format delimiter symbol
        private static readonly char FormatDelimiter = ':';
        // Escape symbol
        private static readonly char EscapeSymbol = '"';
        // Name of file with own localization
        private const string fileName = "MirgationLocale.xml";
        // The primary language, we would like to work with this language
        private const string defaultLocale = "en-US";

        // Metadata about XML
        private const string Xml_Ns        = "http://www.valnerex.com/valnerex.xld";
        private const string Xml_Ns_Prefix = "valnerex";

        private const string Xml_Attribute_Id     = "id";
        private const string Xml_Attribute_Phrase = "phrase";

        /// <summary>
        /// The tag names carry the prefix that FindValueByXPath binds to the namespace, so id
        /// lookups match "exact" elements and phrase lookups match "common" elements of that
        /// namespace only.
        /// </summary>
        private static readonly string Xml_Tag_Id     = String.Format("{0}:exact" , Xml_Ns_Prefix);
        private static readonly string Xml_Tag_Phrase = String.Format("{0}:common", Xml_Ns_Prefix);

        // Dictionary, for absolutely all languages
        protected static Hashtable m_langFiles = new Hashtable(11);

        public Translator() { }

        /// <summary>
        /// Lookup order: the text before the first colon is tried as an id; if that finds nothing,
        /// the trimmed text after it is tried as a phrase; if both miss, the trimmed text itself is
        /// the pattern. A string with no colon skips the id step, and a message passed directly
        /// with a colon in its text has the part before the colon treated as an id.
        /// </summary>
        public static string Format(string formatString, params object[] args)
        {
            if (formatString == null)
                throw new ArgumentNullException("formatString");
            if (formatString.Trim().Length == 0)
                throw new ArgumentException("Format string cannot be empty.", "formatString");

            string      translatedTail = null;
            // Resolved once per call so both lookups use the same cached document; it is null when
            // neither the culture file nor the en-US file exists, and then both lookups return
            // null.
            XmlDocument translator     = CurrentTranslator;
            int index = formatString.IndexOf(FormatDelimiter);
            if (index > -1)
                translatedTail = FindStringById(formatString.Substring(0, index), translator);

            // Example: "ab12:Disk {0} full" gives id "ab12" and tail "Disk {0} full"; with no
            // colon the whole string is the tail.
            string formatTail = (index > -1) ? formatString.Substring(index + 1) : formatString;
            formatTail = formatTail.Trim();
            if (translatedTail == null)
                translatedTail = FindStringByPhrase(formatTail, translator);

            // The args are applied to whichever pattern won, so a translation must use the same
            // {n} placeholders as the source text; a malformed pattern makes String.Format throw
            // FormatException to the caller.
            return String.Format(translatedTail == null ? formatTail : translatedTail, args);
        }

        public static string TranslateString(Guid id, string formatString, params object[] args)
        {
            // Builds "<guid>:<text>" so the Guid's default string form is tried as the id before
            // the text is tried as a phrase.
            return Format(String.Format("{0}:{1}", id, formatString), args);
        }

        public static string TranslateString(string formatString, params object[] args)
        {
            // The leading colon puts nothing before the delimiter, so the whole text becomes the
            // tail used for the phrase lookup.
            return Format(String.Format(":{0}", formatString), args);
        }

        private static string LocaleFileExists(string locale)
        {
            // The path is the base directory, then the culture name, then the fixed locale file
            // name; null means that file is absent.
            string path = System.IO.Path.Combine(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, locale), fileName);
            if (!System.IO.File.Exists(path))
                return null;

            return path;
        }

        protected static XmlDocument CurrentTranslator
        {
            get
            {
                string culture = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
                // The key is the culture name, so for example "de-DE" and "de-AT" each get their
                // own entry even when both fell back to the same en-US file.
                if (!m_langFiles.ContainsKey(culture))
                {
                    XmlDocument xmlDoc = null;
                    string from = LocaleFileExists(culture);
                    if (from == null)
                        from = LocaleFileExists(defaultLocale);

                    if (from != null)
                    {
                        xmlDoc = new XmlDocument();
                        // With no resolver, Load does not fetch DTDs or external entities
                        // referenced by the locale file.
                        xmlDoc.XmlResolver = null;
                        xmlDoc.Load(from);
                    }
                    // A null document is stored too, so a culture with no locale file is not
                    // probed on disk again; a file added later is only seen by a new process.
                    // Two threads may both load an uncached culture: the writes are serialized, and
                    // the later one replaces the earlier, equal document.
                    lock (m_langFiles.SyncRoot)
                        m_langFiles[culture] = xmlDoc;
                }
                return (XmlDocument)m_langFiles[culture];
            }
        }

        private static string FindStringById(string id, XmlDocument translator)
        {
            if (translator != null)
                return FindValueByXPath(translator, Xml_Tag_Id, Xml_Attribute_Id, id);

            return null;
        }

        private static string FindStringByPhrase(string phrase, XmlDocument translator)
        {
            if (translator != null)
                return FindValueByXPath(translator, Xml_Tag_Phrase, Xml_Attribute_Phrase, phrase);

            return null;
        }

        /// <summary>
        /// Selects, among the document element's children, the first element with the given
        /// qualified name whose attribute equals the value, and returns its text content, or null
        /// if there is none.
        /// </summary>
        private static string FindValueByXPath(XmlDocument xmlDoc, string tagName, string attribName, string value)
        {
            // Table with open namespaces
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(xmlDoc.NameTable);
            // Binds the prefix used in the tag names; without it the XPath could not be evaluated
            // because of an undefined prefix.
            namespaceManager.AddNamespace(Xml_Ns_Prefix, Xml_Ns);

            // Build the XPath expression
            string       xpath = String.Format("{0}[@{1}={2}]", tagName, attribName, BuildEscapeString(value));
            // The path is relative to the root, so only direct children of the root element are
            // found.
            XmlNode translated = xmlDoc.DocumentElement.SelectSingleNode(xpath, namespaceManager);

            if (translated != null)
                return translated.InnerText;

            return null;
        }
        /// <summary>
        /// Converts string from normal text to XPath string
        /// </summary>
        /// <param name="value">Nornal string</param>
        /// <returns>Returns string in XPath format</returns>
        private static string BuildEscapeString(string value)
        {
            if (value != null)
            {
                // XPath 1.0 string literals have no escape sequence, so a value containing a
                // double quote cannot simply be wrapped in double quotes.
                int index = value.IndexOf(EscapeSymbol);
                if (-1 < index)
                {
                    int prevIndex = 0;
                    int valueLength = value.Length;

                    // A capacity of twice the input length leaves room for the added quotes,
                    // commas and quote pieces.
                    System.Text.StringBuilder strBuilder = new System.Text.StringBuilder(valueLength << 1);
                    while (-1 < index)
                    {
                        // Skips empty pieces at the start or between adjacent quotes.
                        if (index != prevIndex)
                            strBuilder.AppendFormat(",\"{0}\"", value.Substring(prevIndex, index - prevIndex));

                        strBuilder.AppendFormat(",'{0}'", EscapeSymbol);

                        prevIndex = index + 1;
                        index = value.IndexOf(EscapeSymbol, prevIndex);
                    }
                    if (prevIndex != valueLength)
                        strBuilder.AppendFormat(",\"{0}\"", value.Substring(prevIndex, valueLength - prevIndex));

                    // Drops the comma in front of the first piece.
                    strBuilder.Remove(0, 1);

                    // Example: a"b yields concat("a",'"',"b"), while a value without double
                    // quotes, such as it's, is just wrapped as "it's".
                    return String.Format("concat({0})", strBuilder.ToString());
                }
                else
                    return String.Format("{0}{1}{0}", EscapeSymbol, value);
            }

            return null;
        }
    }
}
