/*
 * Checks that WinAgentImpl lists and selects the panel 8.6 platform by its fixed ID while an 8.6
 * PanelSetup is active. It also checks that the platform reports detection for 8.6 only, not for
 * 10.3 and not when the panel's registry key is absent.
 */
using System;
using ForeignMigratorCore;
using Plesk86MigratorPlatform;
using WinAgent;
using Xunit;

namespace Tests.Platforms
{
    // The panel 8.6 platform as the agent host finds it in the built output, and its detection of the
    // installed panel (registry values written by PanelSetup).
    public class Plesk86PlatformTests
    {
        private const string Plesk86ID = "{6350B4FD-A56E-4d26-A860-18F2B78DB5DA}";

        [Fact]
        public void AgentHostListsTheDetectedPlatformAndSelectsItsAgent()
        {
            // The host is created before the panel's registry values exist and is queried only
            // inside the using block.
            WinAgentImpl host = new WinAgentImpl();
            using (new PanelSetup("8.6.2"))
            {
                Assert.Contains("agent=\"" + Plesk86ID + "\"", host.GetHostInfo());
                Assert.Equal(Plesk86ID, host.SelectAgent(Plesk86ID).PlatformID);
            }
        }

        [Fact]
        public void IsDetectedOnlyOnPanel86()
        {
            IMigratorPlatform platform = new Plesk86MigratorPlatformimpl();
            using (new PanelSetup("8.6.0"))
                Assert.True(platform.PlatformDetected);
            using (new PanelSetup("10.3.1"))
            {
                Assert.False(platform.PlatformDetected);
                // With the platform undetected, asking for any agent must throw.
                Assert.Throws<MigratorException>(() => platform.GetAgent(Guid.NewGuid()));
            }
            PanelSetup.RemovePanel();
            Assert.False(platform.PlatformDetected);
        }
    }
}
