/*
 * Builds a locale folder with de-DE and en-US message files for a module named Mod, switches the
 * thread's UI culture to de-DE and checks how NewTranslator resolves keys. The finally restores
 * the culture and deletes the folder, so other tests on the thread keep their culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using ForeignMigratorCore;
using Xunit;

namespace Tests.Core
{
    public class TranslatorTests
    {
        private static void writeLocale(string dir, string culture, string entries)
        {
            Directory.CreateDirectory(Path.Combine(dir, culture));
            File.WriteAllText(Path.Combine(dir, culture, "Mod.xml"), "<messages>" + entries + "</messages>");
        }

        [Fact]
        public void LooksUpTheCultureFileThenEnUsThenFormatsTheKey()
        {
            string dir = Path.Combine(Path.GetTempPath(), "loc" + Guid.NewGuid().ToString("N"));
            writeLocale(dir, "de-DE", "<entry><keyword>HELLO</keyword><phrase>Hallo {0}</phrase></entry>");
            writeLocale(dir, "en-US", "<entry><keyword>HELLO</keyword><phrase>Hello {0}</phrase></entry>"
                + "<entry><keyword>BYE</keyword><phrase>Bye</phrase></entry>");
            CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                NewTranslator translator = new NewTranslator(dir, "Mod");
                // HELLO is in de-DE, so the German phrase is used and {0} is filled with "Welt".
                Assert.Equal("Hallo Welt", translator.Format("HELLO", "Welt"));
                // BYE exists only in en-US, which serves as the fallback.
                Assert.Equal("Bye", translator.GetString("BYE"));
                // A key found in neither file comes back as itself.
                Assert.Equal("NONE", translator.GetString("NONE"));
                // Formatting an unknown key appends each argument with its index, and null is
                // written as <NullReference>: 5 and null give " ({0} = 5, {1} = <NullReference>)".
                Assert.Equal("NONE ({0} = 5, {1} = <NullReference>)", translator.Format("NONE", 5, null));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = saved;
                Directory.Delete(dir, true);
            }
        }
    }
}
