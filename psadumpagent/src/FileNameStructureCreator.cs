/*
 * Where each dumped object's content files go in the dump folder: an object is registered with
 * its folder (relative to the dump folder), under the folder of its parent object.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace psadumpagent
{
    public class FileNameStructureCreator
    {
        private readonly string m_dumpDir;
        private readonly ConditionalWeakTable<object, string> m_paths = new ConditionalWeakTable<object, string>();

        public FileNameStructureCreator(string dumpDir)
        {
            m_dumpDir = dumpDir;
        }

        public string DumpDirectory { get { return m_dumpDir; } }

        /// <summary>Folder of the object relative to the dump folder ("" for an object not registered).</summary>
        public string GetObjectPath(object obj)
        {
            string path;
            return obj != null && m_paths.TryGetValue(obj, out path) ? path : string.Empty;
        }

        public void RegistryObjectPath(object obj, object parent, string kind, string name)
        {
            m_paths.Remove(obj);
            m_paths.Add(obj, Path.Combine(GetObjectPath(parent), Path.Combine(kind, name)));
        }

        public void RegistrySiteObjectPath(psadumpschema.Site site, psadumpschema.Domain webspace, object webspaceParent)
        {
            if (string.IsNullOrEmpty(GetObjectPath(webspace)))
                RegistryObjectPath(webspace, webspaceParent, "domains", webspace.name);
            RegistryObjectPath(site, webspace, "sites", site.name);
        }

        public void RegistryPhostingObjectPath(object phosting, string domainId, object domain)
        {
            RegistryObjectPath(phosting, domain, "phosting", domainId);
        }
    }
}
