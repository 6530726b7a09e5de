/*
 * Wraps a NewTranslator built for the ForeignMigratorCore module and gives static lookup of
 * localized strings by key.
 */
namespace ForeignMigratorCore
{
    class CoreLocalization
    {
        private const string m_moduleName = "ForeignMigratorCore";

        private static NewTranslator m_translator = new NewTranslator(MigratorConfig.LocaleDirectory, m_moduleName);

        public static string GetString(string key)
        {
            return m_translator.GetString(key);
        }
    }
}
