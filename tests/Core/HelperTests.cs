/*
 * Checks ProcessHelper's silent command runner on output large enough to fill the pipes, and
 * XmlDomAssistant's node creation, copying and removal on one document.
 */
using System.Threading.Tasks;
using System.Xml;
using ForeignMigratorCore;
using Xunit;

namespace Tests.Core
{
    public class HelperTests
    {
        [Fact]
        public async Task ACommandWithMoreOutputThanThePipeHoldsIsReadToTheEnd()
        {
            int exitCode = 0;
            string stdOut = null, stdErr = null;
            // seq 100000 writes 9×2 + 90×3 + 900×4 + 9000×5 + 90000×6 + 7 = 588,895 bytes to each
            // of stdout and stderr, far beyond a pipe buffer, so a runner that read one stream to
            // its end before the other would leave the child blocked. Task.Run plus the 60-second
            // WhenAny turns such a hang into a failure.
            Task run = Task.Run(() => ProcessHelper.SyncExecuteSlientCommand("sh", "-c \"seq 100000; seq 100000 >&2\"", out exitCode, out stdOut, out stdErr));
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(60000)));
            Assert.Equal(0, exitCode);
            // The last line of each stream is the final number, so both must end in "100000\n".
            Assert.EndsWith("100000\n", stdOut);
            Assert.EndsWith("100000\n", stdErr);
        }

        [Fact]
        public void NodesAreCreatedUnderTheRootCopiedWithTheirTextAndRemovedFromBelowTheParent()
        {
            XmlDomAssistant xml = new XmlDomAssistant("dump");
            // With a null second argument the new node goes directly under the root.
            xml.CreateNodeWithInnerText("domain", null, "example.test");
            Assert.Equal("<dump><domain>example.test</domain></dump>", xml.GetRoot().OuterXml);

            // Here the first argument is a whole XML document rather than a root name.
            XmlDomAssistant source = new XmlDomAssistant("<mail><box>info<quota>5</quota></box></mail>", false);
            xml.CopyNode(source.SelectNode("/mail/box"), xml.GetRoot());
            // Inner text joins the text of all descendants: "info" from box and "5" from quota
            // give "info5".
            Assert.Equal("info5", xml.GetNodeInnerText("/dump/box"));

            // The relative XPath finds quota at any depth below the root, and only that element is
            // removed, leaving box with "info".
            xml.RemoveNodes2(xml.GetRoot(), ".//quota");
            Assert.Equal("<dump><domain>example.test</domain><box>info</box></dump>", xml.GetRoot().OuterXml);
        }
    }
}
