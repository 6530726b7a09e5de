/*
 * Exercises the static Logger: writers registered by name receive only entries of their level,
 * errors are queued and then handed to OnError handlers, and warnings can be processed. The Logger
 * collection keeps these facts from running in parallel with other classes in that collection,
 * since the writers, handlers and queues are shared by the whole process.
 */
using System;
using ForeignMigratorCore;
using ForeignMigratorCore.Logger;
using Xunit;

namespace Tests.Core
{
    [Collection("Logger")]
    public class LoggerTests
    {
        [Fact]
        public void EntriesReachEachWriterThatTakesTheirLevel()
        {
            // Debug must reach only the trace writer, and Admin only the admin writer.
            Logger.AddLogWriter(new TraceMemoryLogWriter("t-trace"));
            Logger.AddLogWriter(new AdminMemoryLogWriter("t-admin"));
            Logger.Debug("debug line", "details");
            Logger.Admin("admin line");
            LogData[] trace = ((MemoryLogWriter)Logger.GetLogWriter("t-trace")).ExtractAll();
            LogData[] admin = ((MemoryLogWriter)Logger.GetLogWriter("t-admin")).ExtractAll();
            Assert.Contains(trace, d => d.Message == "debug line" && d.DetailMessage == "details");
            Assert.DoesNotContain(trace, d => d.Message == "admin line");
            Assert.Contains(admin, d => d.Message == "admin line");
            Assert.DoesNotContain(admin, d => d.Message == "debug line");
        }

        [Fact]
        public void RegisteredErrorsGoToOnErrorAndAnUncanceledOneIsThrown()
        {
            Logger.CloseSession(false);
            Exception seen = null;
            // The handler marks the error canceled, so ProcessRegisteredErrors does not throw.
            // Removing the handler in the finally leaves the second error with no canceling
            // handler, so that one is thrown.
            ErrorEventHandler cancel = (s, a) => { seen = a.Error; a.Canceled = true; };
            Logger.OnError += cancel;
            try
            {
                Logger.RegisterError(new MigratorException("first"));
                Logger.ProcessRegisteredErrors();
                Assert.Equal("first", seen.Message);
            }
            finally { Logger.OnError -= cancel; }

            Logger.RegisterError(new MigratorException("second"));
            Assert.Equal("second", Assert.Throws<MigratorException>(() => Logger.ProcessRegisteredErrors()).Message);

            // Registering a warning and then processing warnings must finish without an exception.
            Logger.Warning("a warning", "details");
            Logger.CloseSession(false);
            Logger.ProcessRegisteredWarnings();
        }
    }
}
