using System.Collections;

namespace DraveVio
{
    /// <summary>
    /// Interface for classes implementing the quickinfo functionality
    /// </summary>
    public interface IAgentQuickInfo
    {
        /// <summary>
        /// Return the client/domain hierarchical xml
        /// </summary>
        /// <returns> Returns the client/domain hierarchical xml</returns>
        string GetQuickInfoXml();

        /// <summary>
        /// Return IP address map as xml
        /// </summary>
        /// <param name="selectedAccounts">List of accounts (ClientXml, DomainXml) to collect IPs or pass NULL to return all IPs</param>
        /// <returns>Returns IP address map as xml</returns>
        string GetIPAddressesXml(string selectedAccounts);

        /// <summary>
        /// Return the lists of all clients and domains
        /// </summary>
        /// <param name="selectedClients">List of clients</param>
        /// <param name="selectedDomains">List of domains</param>
        void getAllClientsAndDomains(out ArrayList selectedClients, out ArrayList selectedDomains);

        /// <summary>
        /// Parse XML string for list of clients and domains
        /// </summary>
        /// <param name="selectedAccounts">Xml result of GetQuickInfoXml filled with user data</param>
        /// <param name="selectedClients">List of clients</param>
        /// <param name="selectedDomains">List of domains</param>
        void parseClientsAndDomains(string selectedAccounts, out ArrayList selectedClients, out ArrayList selectedDomains, out BackupSettings backupSettings);
    }
}
