/*
 * Points the work directory at the core assembly's folder and finds the 10.3 platform by its
 * agent's ID through both the platforms manager and the agent host. It then checks that detection
 * holds only for a 10.3.1 install of the matching edition.
 */
using System;
using System.IO;
using ForeignMigratorCore;
using PleskMigratorPlatform;
using Xunit;

namespace Tests.Platforms
{
    // The panel 9.x-10.3 platforms (PleskMigratorPlatform) as MigratorPlatformsManager and the agent
    // host find them in the built output, and their detection of the installed panel version and edition.
    public class PleskPlatformTests
    {
        [Fact]
        public void PlatformIsFoundAndDetectedOnlyOnItsVersionAndEdition()
        {
            // Set before GetPlatformByID, which looks up platforms under this directory.
            MigratorConfig.WorkDirectory = Path.GetDirectoryName(typeof(MigratorConfig).Assembly.Location);
            string id = new PleskAgent.Plesk103Agent().PlatformID;
            IMigratorPlatform platform = MigratorPlatformsManager.GetPlatformByID(id);
            Assert.IsType<Plesk103MigratorPlatformImpl>(platform);
            using (new PanelSetup("10.3.1"))
            {
                Assert.True(platform.PlatformDetected);
                WinAgent.WinAgentImpl host = new WinAgent.WinAgentImpl();
                Assert.Contains("agent=\"" + id + "\"", host.GetHostInfo());
                Assert.Equal(id, host.SelectAgent(id).PlatformID);
                // The small business platform must not claim a standard-edition install.
                Assert.False(new SmbMigratorPlatformImpl().PlatformDetected);
            }
            using (new PanelSetup("10.3.1", "smb"))
            {
                Assert.False(platform.PlatformDetected);
                Assert.True(new SmbMigratorPlatformImpl().PlatformDetected);
            }
            using (new PanelSetup("10.2.0"))
                Assert.False(platform.PlatformDetected);
            // With no panel installed, detection has to fail as well.
            PanelSetup.RemovePanel();
            Assert.False(platform.PlatformDetected);
        }
    }
}
