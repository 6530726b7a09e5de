/*
 * Reads the quick info XML an agent returns and writes IP map XML. parseQuickInfo walks the
 * document once with a forward-only reader, collecting reseller, client and domain names, shared
 * and exclusive IP sources, and backup flags, while optional selected-name arrays filter objects;
 * when an object is dropped, its own IP sources are dropped too. The other parseQuickInfo overload
 * and both getIpMap overloads only call it, passing null selections or discarding outputs.
 * writeIpMap builds a map element with shared and exclusive lists of ip/source entries from two
 * string arrays.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;

namespace ForeignMigratorCore
{
    public class QuickInfo
    {
        /// <summary>
        /// These element and attribute names are matched exactly and case-sensitively against the
        /// reader's Name.
        /// </summary>
        public const string adminInfoConst = "admin-info";
        public const string serverConst = "server";
        public const string parametersConst = "parameters";
        public const string filterConst = "filter";
        public const string resellerConst = "reseller";
        public const string clientConst = "client";
        public const string clientsConst = "clients";
        public const string domainConst = "domain";
        public const string domainsConst = "domains";
        public const string nameConst = "name";
        public const string ipConst = "ip";
        public const string sharedConst = "shared";
        public const string exclusiveConst = "exclusive";
        public const string sourceConst = "source";
        public const string ipmapConst = "map";
        public const string migrationObjectsListConst = "migration-objects-list";
        /// <summary>
        /// Parses quick info returned by agent.
        /// </summary>
        /// <param name="quickInfo">Bacup information returned by agent.</param>
        /// <param name="BackupParams">Backup parameters dictionary.</param>
        /// <param name="resellers">List of resellers returned by quickinfo.</param>
        /// <param name="clients">List of clients returned by quickinfo.</param>
        /// <param name="domains">List of domains returned by quickinfo.</param>
        /// <param name="sharedIps">Array of shared ips returned by quickinfo.</param>
        /// <param name="exclusiveIps">Array of exclusive ips returned by quickinfo.</param>
        /// <param name="selectedResellers">Array of selected resellers. NULL will select all resellers (exactly the same to empty array as well). Array should be sorted before call!</param>
        /// <param name="selectedClients">Array of selected clients. NULL will select all clients (exactly the same to empty array as well). Array should be sorted before call!</param>
        /// <param name="selectedDomains">Array of selected domains. NULL will select all domains (exactly the same to empty array as well). Array should be sorted before call!</param>
        public static bool parseQuickInfo(string quickInfo, out Dictionary<string, object> BackupParams, out string[] resellers, 
            out string[] clients, out string[] domains, out string[] sharedIps, out string[] exclusiveIps, 
            string[] selectedResellers, string[] selectedClients, string[] selectedDomains)
        {
            bool res = false;
            BackupParams = new Dictionary<string, object>();
            List<string> parsedResellers = new List<string>();
            List<string> parsedClients = new List<string>();
            List<string> parsedDomains = new List<string>();
            List<string> parsedSharedIps = new List<string>();
            List<string> parsedExclusiveIps = new List<string>();

            // For null or empty input nothing is parsed: the method returns false with an empty
            // BackupParams and empty arrays.
            if (!String.IsNullOrEmpty(quickInfo))
            {
                // Sorting is done in place on the caller's arrays, because Array.BinarySearch
                // below needs ascending order. Only null selects every object; an empty array
                // matches no name.
                if (selectedResellers != null)
                    Array.Sort(selectedResellers);
                if (selectedClients != null)
                    Array.Sort(selectedClients);
                if (selectedDomains != null)
                    Array.Sort(selectedDomains);

                StringReader xmlSR = new StringReader(quickInfo);
                XmlTextReader xmlReader = new XmlTextReader(xmlSR);
                // With no resolver, external DTDs and entities that the document refers to are not
                // fetched.
                xmlReader.XmlResolver = null;

                List<string> parsedList = null;
                List<string> parsedIps = null;
                string[] selectedList = null;

                // deep counts the reseller, client and domain elements currently open; skipDeep is
                // the level of the innermost dropped object, or 0; deepStack saves skipDeep at
                // each name so it can be restored when that object closes.
                int deep = 0;   // expected deepness of xmlReader.
                int skipDeep = 0;   // deepness is skipped for this object.
                Stack<int> deepStack = new Stack<int>();

                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element)
                    {
                        string objectName;
                        string objectIp;

                        switch (xmlReader.Name)
                        {
                            #region reseller

                            // Nesting is allowed: an inner object switches parsedList to its own
                            // kind and is filtered by its own selection array, even inside a
                            // dropped object.
                            case resellerConst:
                            case clientConst:
                            case domainConst:
                                deep++; // expected deepness of xmlReader is deep + 1
                                switch (xmlReader.Name)
                                {
                                    case resellerConst: parsedList = parsedResellers; selectedList = selectedResellers; break;
                                    case clientConst: parsedList = parsedClients; selectedList = selectedClients; break;
                                    default:
                                        parsedList = parsedDomains; selectedList = selectedDomains; break;
                                }
                                break;
                            case adminInfoConst:
                                // A second admin-info or server element makes Add throw
                                // ArgumentException; the stored value is only a presence flag.
                                BackupParams.Add(adminInfoConst, true);
                                break;
                            case serverConst:
                                BackupParams.Add(serverConst, true);
                                break;
                            case parametersConst:
                                // "only-mail" maps to OnlyMail and "only-phosting" to OnlyHosting;
                                // any other non-empty value throws, and a missing attribute leaves
                                // no filter key.
                                string filter = xmlReader.GetAttribute(filterConst);
                                if (!string.IsNullOrEmpty(filter))
                                {
                                    switch (filter)
                                    {
                                        case "only-mail":
                                            BackupParams[filterConst] = QuickInfoBackupFilter.OnlyMail;
                                            break;
                                        case "only-phosting":
                                            BackupParams[filterConst] = QuickInfoBackupFilter.OnlyHosting;
                                            break;
                                        default:
                                            throw new InvalidOperationException(String.Format("Invalid filter value '{0}'!", filter));
                                    }
                                }
                                break;
                            #endregion

                            #region ip addresses
                            default:
                                #region domain parse
                                // Elements of the current object are used only while its level is
                                // above skipDeep. Example with selectedClients ["a"]: the client
                                // element raises deep to 1; its name "b" is not found, so skipDeep
                                // becomes 1; that client's shared and source elements then fail 1
                                // < 1 and are ignored. Outside every object both values are 0, so
                                // top-level name and IP elements are ignored as well.
                                if (skipDeep < deep)    // if node needed
                                {
                                    switch (xmlReader.Name)
                                    {
                                        case nameConst:
                                            {
                                                // parsedList is null here when a name comes after a
                                                // nested object has closed inside its parent.
                                                if (parsedList == null)
                                                    throw new InvalidOperationException("Cannot read name. Unexpected xml quick info structure");

                                                // Each reseller, client and domain element needs
                                                // exactly one name element, since its end element
                                                // pops exactly one saved value.
                                                deepStack.Push(skipDeep);

                                                objectName = xmlReader.ReadString();
                                                // BinarySearch gives a non-negative index only for
                                                // an exact match, so names are compared
                                                // case-sensitively; a name that repeats in the
                                                // document is added each time.
                                                if (selectedList == null || Array.BinarySearch<string>(selectedList, objectName) >= 0)
                                                    parsedList.Add(objectName);
                                                else
                                                    skipDeep = deep; // skip node
                                                break;
                                            }
                                        case sharedConst:
                                            parsedIps = parsedSharedIps;
                                            break;
                                        case exclusiveConst:
                                            parsedIps = parsedExclusiveIps;
                                            break;
                                        case sourceConst:
                                            {
                                                // A source outside a shared or exclusive element
                                                // throws, because parsedIps is reset at their end
                                                // tags.
                                                if (parsedIps == null)
                                                    throw new InvalidOperationException("Cannot read ip address. Unexpected xml quick info structure");

                                                // Duplicates are found by exact text through a
                                                // linear scan of the addresses collected so far.
                                                objectIp = xmlReader.ReadString();
                                                // Do not report about duplicate ip addresses.
                                                if (parsedIps.IndexOf(objectIp) < 0)
                                                    parsedIps.Add(objectIp);
                                                break;
                                            }
                                    }
                                }
                                #endregion
                                break;
                            #endregion
                        }
                    }
                    else if (xmlReader.NodeType == XmlNodeType.EndElement)
                    {
                        if (xmlReader.Name == resellerConst || xmlReader.Name == clientConst || xmlReader.Name == domainConst)
                        {
                            // Closing an object restores the skip level saved at its name, so a
                            // sibling after a dropped object is judged afresh, and clears
                            // parsedList.
                            skipDeep = deepStack.Pop(); // deep for skip
                            deep--; // expected deepness of xmlReader
                            parsedList = null;
                        }
                        else if (xmlReader.Name == sharedConst || xmlReader.Name == exclusiveConst)
                            parsedIps = null;
                    }
                }
                // Malformed XML does not reach this line; the reader throws XmlException instead.
                res = true;
            }

            // Arrays keep document order; the selected arrays do not affect that order.
            resellers = parsedResellers.ToArray();
            clients = parsedClients.ToArray();
            domains = parsedDomains.ToArray();
            sharedIps = parsedSharedIps.ToArray();
            exclusiveIps = parsedExclusiveIps.ToArray();

            return res;
        }

        public static bool parseQuickInfo(string quickInfo, out Dictionary<string, object> BackupParams, out string[] resellers, out string[] clients, out string[] domains)
        {
            string[] sharedIps, exclusiveIps;
            // Null selections select every object; the IP outputs are dropped.
            return parseQuickInfo(quickInfo, out BackupParams, out resellers, out clients, out domains, out sharedIps, out exclusiveIps, null, null, null);
        }

        public static bool getIpMap(string quickInfo, out string[] sharedIps, out string[] exclusiveIps)
        {
            // Selects every object and returns only the IP lists.
            return getIpMap(quickInfo, out sharedIps, out exclusiveIps, null, null, null);
        }

        public static bool getIpMap(string quickInfo, out string[] sharedIps, out string[] exclusiveIps, 
            string[] selectedResellers, string[] selectedClients, string[] selectedDomains)
        {
            string[] resellers, clients, domains;
            Dictionary<string, object> BackupParams;
            // Only the IP arrays are kept; names and backup flags are dropped.
            return parseQuickInfo(quickInfo, out BackupParams, out resellers, out clients, out domains, out sharedIps, out exclusiveIps,
                selectedResellers, selectedClients, selectedDomains);
        }

        public static string writeIpMap(string[] sharedIps, string[] exclusiveIps)
        {
            // The declaration is written by hand and the writer told to omit its own, because a
            // writer over a StringBuilder would declare a UTF-16 encoding; the Encoding setting
            // does not change the string's text.
            StringBuilder strBuilder = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.Encoding = Encoding.UTF8;
            settings.OmitXmlDeclaration = true;

            using (XmlWriter xmlWriter = XmlWriter.Create(strBuilder, settings))
            {
                xmlWriter.WriteStartDocument();
                xmlWriter.WriteStartElement(ipmapConst);
                if (sharedIps != null && sharedIps.Length > 0)
                {
                    xmlWriter.WriteStartElement(sharedConst);
                    foreach (string ip in sharedIps)
                    {
                        xmlWriter.WriteStartElement(ipConst);
                        xmlWriter.WriteElementString(sourceConst, ip);
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                }
                if (exclusiveIps != null && exclusiveIps.Length > 0)
                {
                    xmlWriter.WriteStartElement(exclusiveConst);
                    foreach (string ip in exclusiveIps)
                    {
                        xmlWriter.WriteStartElement(ipConst);
                        xmlWriter.WriteElementString(sourceConst, ip);
                        xmlWriter.WriteEndElement();
                    }
                    xmlWriter.WriteEndElement();
                }
                xmlWriter.WriteEndElement();
                xmlWriter.WriteEndDocument();
            }
            return strBuilder.ToString();
        }
    }
}
