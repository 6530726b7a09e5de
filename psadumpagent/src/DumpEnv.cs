/*
 * The dump agents' environment: the panel database and folders (CommonEnv), the parameters of one
 * dump (DumpParams), the dump run with its warnings (DumpEnv), and the agent base (PsaDumpagent)
 * that a version's env creates in getPsaDumpagent. DumpEnv.Dump() runs one dump into
 * DumpParams.DumpDirectory and returns the path of the dump's XML file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using psabackupcommon.Logger;

namespace psadumpagent
{
    /// <summary>Error of the dump that stops the object being dumped.</summary>
    public class BUException : ApplicationException
    {
        public BUException(string message) : base(message) { }
        public BUException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>A refusal of a checker: the item is left out of the dump.</summary>
    public class SilentException : BUException
    {
        public SilentException(string message) : base(message) { }
    }

    /// <summary>An error that only informs: the item it stops is reported, the dump goes on.</summary>
    public class InformationalException : BUException
    {
        public InformationalException(string message) : base(message) { }
    }

    /// <summary>
    /// Result of CommonEnv.exec. exec throws on a non-zero exit code, so any instance it returns
    /// holds ExitCode 0 together with the full standard output and error text.
    /// </summary>
    public class ExecResult
    {
        public int ExitCode;
        public string OutputString;
        public string ErrorString;
    }

    public static class ExecUtils
    {
        /// <summary>One argument of a command line: quoted, with its own quotes escaped.</summary>
        public static string escapeCmdArgument(string argument)
        {
            // Wraps the argument in double quotes after putting a backslash before each double
            // quote inside it; for example, the text a"b becomes "a\"b".
            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }
    }

    /// <summary>
    /// Settings of one dump, read by DumpEnv through Params and its shortcut properties. Both
    /// selection lists start empty, so a new DumpParams selects the whole server.
    /// </summary>
    public class DumpParams
    {
        public string DumpDirectory;
        /// <summary>Logins of the clients to dump; with SelectedDomains empty too, the whole server is dumped.</summary>
        public List<string> SelectedClients = new List<string>();
        public List<string> SelectedDomains = new List<string>();
        public bool ConfigurationOnly;
        public bool OnlyMail;
        public bool OnlyDatabase;
        public bool ForConflicts;
        public bool MigrationMode;
        public bool m_deferredContentMode;

        public bool DumpWholeServer
        {
            // True only when both lists are empty; selecting one domain and no clients already
            // makes it false.
            get { return SelectedClients.Count == 0 && SelectedDomains.Count == 0; }
        }
    }

    /// <summary>
    /// Shared base of the envs: holds the lazily opened database wrapper, collects warnings and
    /// errors, and runs external programs, throwing BUException when one exits with a non-zero
    /// code.
    /// </summary>
    public class CommonEnv
    {
        private PSADatabase m_db;

        public PSADatabase db
        {
            // The wrapper is built on first read from the plug-in's database and cached, so the
            // env, its agent (PsaDumpagent.Db) and the dumpers (Dumper.Db) all query through one
            // PSADatabase.
            get
            {
                if (m_db == null)
                    m_db = new PSADatabase(PsaFactory.Psafactory.psa.db);
                return m_db;
            }
        }

        /// <summary>The panel's install folder (PRODUCT_ROOT_D of the panel's settings).</summary>
        public static string RootDir
        {
            // A missing setting gives an empty string instead of null, so paths built from it stay
            // valid but become relative: Path.Combine("", "admin") gives "admin".
            get { return PsaFactory.Psafactory.psa.getConfig("PRODUCT_ROOT_D") ?? string.Empty; }
        }

        public static string PanelAdminConfDir
        {
            // With RootDir R this yields R/admin/conf, using the platform's separator.
            get { return Path.Combine(Path.Combine(RootDir, "admin"), "conf"); }
        }

        public static string GetTempFileName()
        {
            // Path.GetTempFileName creates an empty file and returns its path; nothing here
            // deletes it.
            return Path.GetTempFileName();
        }

        public static string getStringHash(string value)
        {
            // MD5 of the UTF-8 bytes, written as 32 lowercase hex digits. Null is hashed as the
            // empty string, so null and "" give the same result.
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                StringBuilder res = new StringBuilder();
                foreach (byte b in hash)
                    res.Append(b.ToString("x2"));
                return res.ToString();
            }
        }

        /// <summary>
        /// Both lists only grow for the env's lifetime; nothing in this class removes entries.
        /// </summary>
        private readonly List<string> m_warnings = new List<string>();
        private readonly List<string> m_errors = new List<string>();

        public IList<string> Warnings { get { return m_warnings; } }
        public IList<string> Errors { get { return m_errors; } }

        public void addDebug(string message)
        {
            Logger.Debug(message);
        }

        public void addDebug(string message, string details)
        {
            Logger.Debug(message, details);
        }

        /// <summary>
        /// The stored text has no prefix; only the log line gets "Warning: ".
        /// </summary>
        public void addWarning(string message)
        {
            m_warnings.Add(message);
            Logger.Info("Warning: " + message);
        }

        public void addWarning(string message, string details)
        {
            // Details are joined after ": " only when non-empty, so ("Skipped", "x") stores
            // "Skipped: x" and ("Skipped", "") stores "Skipped".
            addWarning(string.IsNullOrEmpty(details) ? message : message + ": " + details);
        }

        public void addError(string message, Exception ex)
        {
            // The stored error carries the exception's message inline, while the logger receives
            // the message and the exception object separately. With a null exception only the
            // message is stored.
            m_errors.Add(ex == null ? message : message + ": " + ex.Message);
            Logger.Error(message, ex);
        }

        public void onError(string message, Exception ex)
        {
            addError(message, ex);
        }

        public void ignoreException(Exception ex)
        {
            // Only logs; unlike addError it adds nothing to Errors.
            Logger.IgnoreError(ex);
        }

        /// <summary>Runs a program of the panel's bin folder and returns its standard output.</summary>
        public ExecResult exec(string program, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(program, args);
            // UseShellExecute must be false for the output and error redirection below to be
            // allowed.
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                ExecResult res = new ExecResult();
                // Both streams are read to their end before waiting, so the returned strings hold
                // the program's complete output.
                res.OutputString = p.StandardOutput.ReadToEnd();
                res.ErrorString = p.StandardError.ReadToEnd();
                // The process must have ended before ExitCode can be read.
                p.WaitForExit();
                res.ExitCode = p.ExitCode;
                // A non-zero code throws with the program's file name, the code and its error
                // text, as in "tool failed (2): ...", so callers never receive a failed result.
                if (res.ExitCode != 0)
                    throw new BUException(string.Format("{0} failed ({1}): {2}", Path.GetFileName(program), res.ExitCode, res.ErrorString));
                return res;
            }
        }

        public ExecResult execApiCli(string utility, Dictionary<string, string> args)
        {
            // Each pair is appended as the key followed by its value in double quotes, and the
            // leading space is trimmed. For example, {"-d": "x"} becomes -d "x", run as
            // RootDir/bin/api-cli/<utility>.
            StringBuilder cmd = new StringBuilder();
            foreach (KeyValuePair<string, string> arg in args)
                cmd.AppendFormat(" {0} \"{1}\"", arg.Key, arg.Value);
            return exec(Path.Combine(Path.Combine(Path.Combine(RootDir, "bin"), "api-cli"), utility), cmd.ToString().Trim());
        }

        public string execCreationUtil(string utility, string args)
        {
            // Delegated to the plug-in; this class adds no error handling around it.
            return PsaFactory.Psafactory.psa.execCreationUtil(utility, args);
        }

        public string execPhpUtil(string commandLine)
        {
            // Runs RootDir/admin/bin/php with the given command line and returns only its standard
            // output; a non-zero exit throws through exec.
            return exec(Path.Combine(Path.Combine(RootDir, "admin"), Path.Combine("bin", "php")), commandLine).OutputString;
        }
    }

    /// <summary>
    /// Per-version subclasses supply the agent and the panel structure; Dump creates both and runs
    /// the agent.
    /// </summary>
    public abstract class DumpEnv : CommonEnv
    {
        private readonly DumpParams m_params;

        protected DumpEnv(DumpParams _params)
        {
            m_params = _params;
        }

        public DumpParams Params { get { return m_params; } }
        public bool ConfigurationOnly { get { return m_params.ConfigurationOnly; } }
        public bool OnlyMail { get { return m_params.OnlyMail; } }
        public bool OnlyDatabase { get { return m_params.OnlyDatabase; } }

        public PsaStructure PsaStructure { get; set; }

        /// <summary>The panel's virtual hosts folder (HTTPD_VHOSTS_D).</summary>
        public string VHostDir
        {
            // Falls back to RootDir/vhosts only when the setting is null; an empty value is used
            // as is.
            get { return PsaFactory.Psafactory.psa.getConfig("HTTPD_VHOSTS_D") ?? Path.Combine(RootDir, "vhosts"); }
        }

        public string getDomainRootDir(string domainName)
        {
            return Path.Combine(VHostDir, domainName);
        }

        public string GetDomainWwwRootDir(string domainName)
        {
            // The escaped domain name fills the quoted '?', and only the first row is read. An
            // empty or missing www_root gives <domain root>/httpdocs; otherwise the stored value
            // goes through fullPath.
            using (PSASQLRecordSet rs = db.query("SELECT h.www_root FROM hosting h, domains d WHERE h.dom_id = d.id AND d.name = '?'", domainName))
            {
                string root = rs.next() ? rs[0] : null;
                return string.IsNullOrEmpty(root) ? Path.Combine(getDomainRootDir(domainName), "httpdocs") : fullPath(domainName, root);
            }
        }

        public string getSubDomainWwwRootDir(string domainName, string subdomainName)
        {
            using (PSASQLRecordSet rs = db.query("SELECT s.www_root FROM subdomains s, domains d WHERE s.dom_id = d.id AND d.name = '?' AND s.name = '?'", domainName, subdomainName))
            {
                string root = rs.next() ? rs[0] : null;
                // Without a stored www_root, the subdomain's folder is its name under the domain
                // root, so subdomain s of domain d gives VHostDir/d/s.
                return string.IsNullOrEmpty(root) ? Path.Combine(getDomainRootDir(domainName), subdomainName) : fullPath(domainName, root);
            }
        }

        private string fullPath(string domainName, string root)
        {
            // Both slash kinds become the platform separator first. A rooted value is kept with
            // only its trailing separators trimmed. A relative one goes under the domain root, so
            // "httpdocs/app/" becomes VHostDir/d/httpdocs/app for domain d.
            root = root.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            return Path.IsPathRooted(root) ? root.TrimEnd(Path.DirectorySeparatorChar) : Path.Combine(getDomainRootDir(domainName), root.Trim(Path.DirectorySeparatorChar));
        }

        public string GetDomainCgiBinDir(string domainName)
        {
            // Always under the domain root; the stored www_root is not consulted.
            return Path.Combine(getDomainRootDir(domainName), "cgi-bin");
        }

        public string GetSiteAppDistrDirectory(string cacheId)
        {
            // For example, cache id c gives RootDir/var/apspackages/c.
            return Path.Combine(Path.Combine(RootDir, "var"), Path.Combine("apspackages", cacheId));
        }

        /// <summary>The agent of the env's panel version.</summary>
        protected abstract PsaDumpagent getPsaDumpagent(FileNameStructureCreator fsCreator);

        /// <summary>The panel structure the agent reads; a version's env gives its own.</summary>
        protected abstract PsaStructure createPsaStructure(PsaDumpagent dumpAgent);

        /// <summary>Runs one dump into Params.DumpDirectory; returns the path of the dump's XML file.</summary>
        public string Dump()
        {
            // Creating a folder that already exists does nothing, so a dump into an existing
            // folder goes on.
            Directory.CreateDirectory(m_params.DumpDirectory);
            FileNameStructureCreator fsCreator = new FileNameStructureCreator(m_params.DumpDirectory);
            // The agent is created first because createPsaStructure takes it as its argument.
            PsaDumpagent agent = getPsaDumpagent(fsCreator);
            // The property is set before Init and dump run, so code that reaches the env through
            // the agent finds the structure. Init runs before agent.dump, so the structure is
            // loaded before any object is dumped.
            PsaStructure = createPsaStructure(agent);
            PsaStructure.Init();
            return agent.dump();
        }
    }

    /// <summary>The panel's accounts and domains, read once for the whole dump.</summary>
    public abstract class PsaStructure
    {
        public abstract void Init();
        public abstract string GetAdminId();
        public abstract string GetAccountNameFromId(string accountId);
        public abstract string GetDomainOwnerId(string domainName);
        public abstract string GetAccountIpType(string accountName, string ipAddress);
    }

    /// <summary>
    /// Keeps the env and file layout it was created with. Db reads the env's cached wrapper, so the
    /// agent and the env share one PSADatabase.
    /// </summary>
    public abstract class PsaDumpagent
    {
        private readonly DumpEnv m_dumpEnv;
        private readonly FileNameStructureCreator m_fsCreator;

        protected PsaDumpagent(DumpEnv dumpEnv, FileNameStructureCreator fsCreator)
        {
            m_dumpEnv = dumpEnv;
            m_fsCreator = fsCreator;
        }

        public DumpEnv DumpEnv { get { return m_dumpEnv; } }
        public FileNameStructureCreator FsCreator { get { return m_fsCreator; } }
        public PSADatabase Db { get { return m_dumpEnv.db; } }

        public abstract string getDumpVersion();

        /// <summary>
        /// Subclasses may override this; the base value is "Panel".
        /// </summary>
        public virtual string getDumpFormat()
        {
            return "Panel";
        }

        /// <summary>Dumps what DumpEnv.Params selects; returns the path of the dump's XML file.</summary>
        public abstract string dump();
    }
}
