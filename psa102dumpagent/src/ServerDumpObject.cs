/*
 * Supplies the server dump with a domain's default certificate ids. These are the certificates
 * bound to the IP addresses of that domain's web service, found by joining DomainServices,
 * IpAddressesCollections and IP_Addresses to certificates.
 */
using System.Collections.Generic;
using psa101dumpagent;
using psa9dumpagent;
using psadumpschema;
using psadumpagent;

namespace psa102dumpagent
{
    public class ServerDumpObject : psa101dumpagent.ServerDumpObject
    {
        public ServerDumpObject(Psa9DumpAgent dumpAgent, Admin owner, psadumpschema.Server server) : base(dumpAgent, owner, server) { }
        protected override List<string> getDomainDefaultCertsIds(string id)
        {
            List<string> certs = new List<string>();
            string query =
                "SELECT c.id " +
                "FROM DomainServices ds, IpAddressesCollections coll, IP_Addresses ip, certificates c " +
                "WHERE c.id=ip.ssl_certificate_id " +
                "AND ds.dom_id={0} " +
                "AND ds.type='web' " +
                "AND ds.ipCollectionId=coll.ipCollectionId " +
                "AND coll.ipAddressId=ip.id";
                
            // The escaped id replaces {0} unquoted. One certificate id is added per matching row.
            using (PSASQLRecordSet rs = Db.query(string.Format(query, Db.escape(id))))
            {
                while (rs.next())
                {
                    certs.Add(rs["id"]);
                }
            }
            return certs;
        }
    }
}
