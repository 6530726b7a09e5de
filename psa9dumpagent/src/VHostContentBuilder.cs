/*
 * Puts the content files of dumped objects into the dump folder: a file or folder is copied under
 * the folder of its owner (FileNameStructureCreator) and a cid naming it is added to the object's
 * content. A domain's whole virtual host folder is dumped once (s_domainVhost); a folder inside it
 * is then added as a reference into that content. In deferred content mode only the source folder
 * is named, to be fetched later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using psadumpagent;
using psadumpschema;
using psadumpschema.Types;

namespace psa9dumpagent
{
    public class VHostContentBuilder
    {
        /// <summary>A content that other folders of the same virtual host refer into.</summary>
        public class DomainVhost
        {
            private readonly Cid m_cid;

            public DomainVhost(Cid cid)
            {
                m_cid = cid;
            }

            /// <summary>A cid of the given type for the part of the vhost content under relativePath.</summary>
            public string GetRefCid(CidType cidType, string relativePath)
            {
                Cid cid = new Cid();
                cid.type = cidType;
                cid.path = m_cid.path;
                cid.referrer = relativePath.TrimStart('\\', '/');
                lock (s_refCids)
                {
                    string key = "ref" + s_refCids.Count;
                    s_refCids.Add(key, cid);
                    return key;
                }
            }
        }

        public class DomainContent
        {
            public string RootPath;
            public DomainVhost domainVhost;
        }

        /// <summary>The dumped virtual host folders by vhost name.</summary>
        protected static Dictionary<string, DomainContent> s_domainVhost = new Dictionary<string, DomainContent>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Cid> s_refCids = new Dictionary<string, Cid>();

        protected readonly DumpEnv m_dumpEnv;
        private readonly FileNameStructureCreator m_fsCreator;

        public VHostContentBuilder(PsaDumpagent dumpAgent)
        {
            m_dumpEnv = dumpAgent.DumpEnv;
            m_fsCreator = dumpAgent.FsCreator;
        }

        private string targetDir(object owner, CidType cidType, string filePrefix)
        {
            return Path.Combine(m_fsCreator.GetObjectPath(owner), string.IsNullOrEmpty(filePrefix) ? cidType.ToString() : filePrefix);
        }

        private static Cid newCid(CidType cidType, string path)
        {
            Cid cid = new Cid();
            cid.type = cidType;
            cid.path = path;
            return cid;
        }

        public void AddFileToContent(object obj, CidType cidType, string fileName, object owner, string filePrefix)
        {
            string relDir = targetDir(owner, cidType, filePrefix);
            Directory.CreateDirectory(Path.Combine(m_fsCreator.DumpDirectory, relDir));
            File.Copy(fileName, Path.Combine(Path.Combine(m_fsCreator.DumpDirectory, relDir), Path.GetFileName(fileName)), true);
            Cid cid = newCid(cidType, relDir);
            cid.contentFile.Add(Path.GetFileName(fileName));
            addCid(obj, cid);
        }

        public Cid AddDirectoryToContent(object obj, CidType cidType, string directory, object owner, string filePrefix)
        {
            string relDir = targetDir(owner, cidType, filePrefix);
            Cid cid = newCid(cidType, relDir);
            copyDirectory(directory, Path.Combine(m_fsCreator.DumpDirectory, relDir), "", cid.contentFile);
            addCid(obj, cid);
            return cid;
        }

        /// <summary>Deferred content: the cid names the source folder, nothing is copied now.</summary>
        public void AddDirectoryToContentRemote(object obj, CidType cidType, string directory, object owner, string filePrefix)
        {
            addCid(obj, newCid(cidType, directory));
        }

        /// <summary>Adds a folder of a domain's virtual host; a site's own vhost content is dumped by the version's builder.</summary>
        public virtual void AddDomainVhostDir(Site domain, object obj, CidType cidType, string directoryToBackup, object owner, string filePrefix)
        {
            AddDirectoryToContent(obj, cidType, directoryToBackup, owner, filePrefix);
        }

        /// <summary>Dumps a domain's whole virtual host folder; later folders inside it refer into this content.</summary>
        public void AddDomainVhost(string vhostName, object obj, string vhostPath, object owner)
        {
            Cid cid = AddDirectoryToContent(obj, CidType.VALUE_PHOSTING250, vhostPath, owner, "vhost");
            DomainContent content = new DomainContent();
            content.RootPath = vhostPath;
            content.domainVhost = new DomainVhost(cid);
            s_domainVhost[vhostName] = content;
        }

        public void AddCidToObjectContent(object obj, string cidRef)
        {
            Cid cid;
            lock (s_refCids)
            {
                if (!s_refCids.TryGetValue(cidRef, out cid))
                    throw new BUException(string.Format("Content '{0}' is not found", cidRef));
            }
            addCid(obj, cid);
        }

        private static void addCid(object obj, Cid cid)
        {
            DumpObject dumpObject = obj as DumpObject;
            if (dumpObject == null)
                throw new BUException(string.Format("Content cannot be added to {0}", obj == null ? "null" : obj.GetType().Name));
            if (dumpObject.content == null)
                dumpObject.content = new List<Cid>();
            dumpObject.content.Add(cid);
        }

        private static void copyDirectory(string source, string target, string relPath, List<string> files)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                files.Add(Path.Combine(relPath, Path.GetFileName(file)));
            }
            foreach (string dir in Directory.GetDirectories(source))
                copyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)), Path.Combine(relPath, Path.GetFileName(dir)), files);
        }
    }
}
