/*
 * Reads IP and certificate data for a domain's services from the DomainServices table.
 * GetServiceIps follows DomainServices to IpAddressesCollections to IP_Addresses, filtered by
 * domain id and a service type written as the lowercased enum name, for example ServiceType.mail
 * becomes 'mail'. DumpServiceIps wraps those address strings into schema Ip objects whose type
 * comes from the owning customer account. GetDefaultCertsIds follows the same chain to the
 * certificates bound to those addresses.
 */
using System;
using System.Collections.Generic;
using psa9dumpagent;
using psa9dumpagent.Dumpers;
using psadumpschema;
using psadumpschema.Types;
using psadumpagent;

namespace psa102dumpagent.Dumpers
{
    internal sealed class IpDumper : Dumper
    {
        public IpDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent) { }
        /// <summary>
        /// Returns null for an owner that is not a Domain. After any exception it reports through
        /// DumpEnv.onError and returns the addresses collected up to that point, so the list may be
        /// partial.
        /// </summary>
        public List<Ip> DumpServiceIps(Site serviceOwner, ServiceType serviceType)
        {
            if (!(serviceOwner is psadumpschema.Domain))
            {
                return null;
            }
            List<Ip> ipAddresses = new List<Ip>();
            try
            {
                // The owner is resolved once per call, from domain name to owner id to account
                // name. That account name is then used to look up each address's IP type.
                string customerName = DumpEnv.PsaStructure.GetAccountNameFromId(DumpEnv.PsaStructure.GetDomainOwnerId(serviceOwner.name));
                foreach (string ip in GetServiceIps(serviceOwner.id, serviceType))
                {
                    Ip ipAddress = new Ip();
                    ipAddress.ipAddress = new CIpAddress(ip);
                    ipAddress.ipType = new IpTypeEntity(DumpEnv.PsaStructure.GetAccountIpType(customerName, ip));
                    ipAddresses.Add(ipAddress);
                }
            }
            catch (Exception e)
            {
                DumpEnv.onError(string.Format("Unable to dump IP addresses for {0} service", serviceType.ToString().ToLowerInvariant()), e);
            }
            return ipAddresses;
        }
        public List<string> GetServiceIps(string serviceOwnerId, ServiceType serviceType)
        {
            List<string> ips = new List<string>();
            // Both values are escaped. dom_id is inserted unquoted, while the type is compared as
            // a quoted string.
            using (PSASQLRecordSet rs = Db.query(string.Format(
                "SELECT `IP_Addresses`.`ip_address` " +
                "FROM `DomainServices`, `IpAddressesCollections`, `IP_Addresses` " +
                "WHERE " +
                "`DomainServices`.`ipCollectionId` = `IpAddressesCollections`.`ipCollectionId` " +
                "AND `IpAddressesCollections`.`ipAddressId` = `IP_Addresses`.`id` " +
                "AND `DomainServices`.`dom_id` = {0} " +
                "AND `DomainServices`.`type` = '{1}'", Db.escape(serviceOwnerId), Db.escape(serviceType.ToString().ToLowerInvariant()))))
            {
                while (rs.next())
                {
                    ips.Add(rs["ip_address"]);
                }
            }
            return ips;
        }

        /// <summary>
        /// There is no service type filter, so one id is returned per matching row. The same
        /// certificate can repeat when several of the domain's services share an address.
        /// </summary>
        public List<string> GetDefaultCertsIds(string serviceOwnerId)
        {
            List<string> certsIds = new List<string>();
            using (PSASQLRecordSet rs = Db.query(string.Format(
                "SELECT certificates.id FROM IP_Addresses, certificates, DomainServices, IpAddressesCollections "+
                "WHERE DomainServices.ipCollectionId = IpAddressesCollections.ipCollectionId "+
                "AND IpAddressesCollections.ipAddressId = IP_Addresses.id "+
                "AND IP_Addresses.ssl_certificate_id = certificates.id "+
                "AND DomainServices.dom_id = {0}", Db.escape(serviceOwnerId))))
            {
                while (rs.next())
                {
                    certsIds.Add(rs["id"]);
                }
            }
            return certsIds;
        }
    }
}
