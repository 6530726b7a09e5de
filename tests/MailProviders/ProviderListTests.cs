/*
 * Checks that LoadMailProviders, pointed at the test's base folder, registers providers that
 * GetProvider returns by name as exactly the expected concrete classes.
 */
using System;
using MailMsgMigrMng;
using Xunit;

namespace Tests.MailProviders
{
    public class ProviderListTests
    {
        /// <summary>The program loads its providers from its own folder (PSAMailbackup's Utils.LoadConfig).</summary>
        [Fact]
        public void WindowsProviders_LoadFromProgramFolder()
        {
            MailSrvProvider.LoadMailProviders(AppDomain.CurrentDomain.BaseDirectory, true);

            // IsType fails on a subclass too, so each name must map to this exact class.
            Assert.IsType<MailEnablemailsrvprovider.MailEnableSrvProvider>(MailSrvProvider.GetProvider("MailEnable", false));
            Assert.IsType<Merakmailsrvprovider.QuasazoMailSrvProvider>(MailSrvProvider.GetProvider("QuasazoMailServer", false));
            Assert.IsType<hMail3mailsrvprovider.hMail3srvprovider>(MailSrvProvider.GetProvider("hMail3", false));
        }
    }
}
