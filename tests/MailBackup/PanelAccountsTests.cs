using System;
using System.Collections;
using PsaMailBackupRestoreCommon;
using Xunit;

namespace Tests.MailBackup
{
    // The accounts that a LoadfromPlesk account file asks for, read from the panel database
    // (local MariaDB) through psaobsolete.
    public class PanelAccountsTests
    {
        [Fact]
        public void ReadsMailboxesWithPasswordsOfTheGivenDomains()
        {
            string domain = "p" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".test";
            PanelDb.AddMailbox(domain, "dave", "pw'dave");
            PanelDb.AddMailbox(domain, "eve", "pw-eve", postbox: false);

            string xml = Utils.GetAccountInfoFromPlesk(new ArrayList { domain, "unknown-" + domain });

            Assert.Contains($"<Account Name=\"dave\" Pwd=\"pw'dave\" Domain=\"{domain}\" />", xml);
            Assert.DoesNotContain("eve", xml);
        }
    }
}
