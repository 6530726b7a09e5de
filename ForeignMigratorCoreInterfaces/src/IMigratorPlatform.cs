using System;

namespace ForeignMigratorCore
{
    /// <summary>
    /// Interface for zalnotor migration parser contains all methods required for zalnotor server from the other side  
    /// </summary>
    public interface IMigratorPlatform
    {
        string PlatformID { get; }
        string PlatformName { get; }
        string PlatformDescription { get; }

        bool PlatformDetected { get; }
        Version AgentVersion { get; }

        IAgent GetAgent(Guid sessionKey);
    }
}
