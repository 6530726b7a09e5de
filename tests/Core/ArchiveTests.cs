/*
 * Round-trips a directory through TgzArchive, with one file at the top and one in a subfolder, and
 * checks that extracting an archive that does not exist throws FileNotFoundException. The
 * constructor sets MigratorConfig.WorkDirectory to the test assembly's base directory only while
 * it is still null, so a value set elsewhere in the process is kept.
 */
using System;
using System.IO;
using ForeignMigratorCore;
using Xunit;

namespace Tests.Core
{
    public class ArchiveTests
    {
        public ArchiveTests()
        {
            if (MigratorConfig.WorkDirectory == null)
                MigratorConfig.WorkDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        [Fact]
        public void TgzOfADirectoryExtractsToTheSameTree()
        {
            // The sources, archive and extracted tree all live under one GUID-named root, which
            // the finally deletes even when an assertion fails.
            string root = Path.Combine(Path.GetTempPath(), "tgz" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(root, "src");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "beta");
            string archive = Path.Combine(root, "dump.tgz");
            string target = Path.Combine(root, "out");
            try
            {
                new TgzArchive().CreateTgzArchiveFromDirectory(archive, source, false);
                new TgzArchive().ExtractTgzArchiveContents(archive, target);
                // Both the top file and the one in sub must come back with their text, so nested
                // paths survive the round trip.
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a.txt")));
                Assert.Equal("beta", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void ExtractingAMissingArchiveThrows()
        {
            // A fresh GUID name means the archive cannot exist; the target is the temp folder
            // itself.
            Assert.Throws<FileNotFoundException>(() => new TgzArchive().ExtractTgzArchiveContents(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tgz"), Path.GetTempPath()));
        }
    }
}
