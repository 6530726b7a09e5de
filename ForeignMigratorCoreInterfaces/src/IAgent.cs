using System;

namespace ForeignMigratorCore
{
    public enum AgentStatus
    {
        None = 0,
        Initialized,
        Dumping,
        Dumped,
        Error
    }
    /// <summary>
    /// Agent works on target host here he prepare data information and extract data from any software
    /// Subscriber call all method from Agent
    /// When Agent working it call AddLogEvent , StartProgressEvent and StepProgressEvent 
    /// </summary>
    public interface IAgent
    {
        /// <summary>
        /// ID of platform will be migrated
        /// </summary>
        string PlatformID { get; }
        /// <summary>
        /// Migration agent version
        /// </summary>
        Version AgentVersion { get; }

        /// <summary>
        /// Agent state
        /// </summary>
        AgentStatus Status { get; }

        /// <summary>
        /// This method should be called before call any of another methods defined here.
        /// </summary>
        /// <param name="param">Migration parameters container</param>
        /// <returns>True if initialzation successfull else false</returns>
        bool Initialize(MigrationParameters param);

        /// <summary>
        /// This method dialog with DumpDescription.
        /// Agent uses some fields from DumpDescription and do somenting
        /// http agents download files from http server.
        /// local agents can move files to upper directory,or they can to not do anything
        /// </summary>
        /// <param name="dumpDesc">Dump decsription which was formed by sub</param>
        /// <returns>Migration task status description container <c>DumpDesctiption</c></returns>
        DumpDescription InitializeDump(DumpDescription dumpDesc);

        /// <summary>
        /// Gets Quick info in XML format about hostin platform.
        /// </summary>
        /// <returns>It's thread blocking function should wait unil Agent realy got platform XML description</returns>
        string GetQuickInfoXml();

        /// <summary>
        /// Gets IP addresses in XML format for selected accounts.
        /// </summary>
        /// <returns>It's thread blocking function should wait unil Agent realy got platform XML description</returns>
        string GetIPAddressesXml(string selectedAccounts);

        DumpDescription PrepareDump(DumpDescription dumpDesc, string selectedAccounts);
    }
}
