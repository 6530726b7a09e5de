/*
 * Writes two Mailbox objects with SerialXmlTextFormatter and reads them back through a callback.
 * Quota is declared embedded, so the first mailbox's quota is written as part of it and comes back
 * as its field. The second mailbox is written with BeginWriteObject and closed by ForceEndWrite.
 */
using System.Collections;
using System.IO;
using ForeignMigratorCore;
using Xunit;

namespace Tests.Core
{
    public class dump { }

    public class Mailbox
    {
        public string name;
        public long size;
        public Quota quota;
    }

    public class Quota
    {
        public long limit;
    }

    public class SerialXmlTests
    {
        [Fact]
        public void WrittenObjectsAndEmbeddedFieldsReadBack()
        {
            // The writer and the reader get the same assembly and namespace names; writing needs
            // no callback.
            SerialXmlTextFormatter writer = new SerialXmlTextFormatter(null, "Tests", "Tests.Core");
            writer.AddEmbeddedType("Quota");
            MemoryStream stream = new MemoryStream();
            writer.BeginWrite(stream);
            writer.WriteObject(new Mailbox { name = "info", size = 42, quota = new Quota { limit = 100 } });
            writer.BeginWriteObject(new Mailbox { name = "open" });
            writer.ForceEndWrite();
            writer.EndWrite();

            ArrayList read = new ArrayList();
            SerialXmlTextFormatter reader = new SerialXmlTextFormatter((obj, stage) =>
            {
                // The callback returns true for every object but keeps only Mailbox objects at
                // their end stage.
                if (stage == ReadStage.End && obj is Mailbox)
                    read.Add(obj);
                return true;
            }, "Tests", "Tests.Core");
            // Reading starts from a new stream over the written bytes, so the writer's stream
            // position does not matter.
            reader.Read(new MemoryStream(stream.ToArray()));

            // Two mailboxes come back in write order, and the second has only the name it was
            // given.
            Assert.Equal(2, read.Count);
            Mailbox first = (Mailbox)read[0];
            Assert.Equal("info", first.name);
            Assert.Equal(42, first.size);
            Assert.Equal(100, first.quota.limit);
            Assert.Equal("open", ((Mailbox)read[1]).name);
        }
    }
}
