/*
 * Finds, loads and caches the one integration plug-in that matches the installed panel version.
 * The first read of psa calls loadPsaFactory and stores the result in a static field, so later
 * reads reuse it. loadPsaFactory hands candidate assembly files to loadPsaFactoryFromFile, which
 * returns an instance of the first concrete subclass it can construct. The abstract members are
 * what each plug-in supplies: database access, panel configuration, utilities, encryption and
 * version details.
 */
using System;
using psabackupcommon.Logger;
using psabackupcommon;
using ForeignMigratorCore;
using System.Security.Cryptography;

namespace PsaFactory
{
    public abstract class Psafactory
    {
        private static Psafactory m_psa;

        public static Psafactory psa
        {
            get
            {
                // loadPsaFactory throws on any failure, so a failed first load leaves m_psa null
                // and the next read tries the whole search again.
                if (m_psa == null)
                {
                    m_psa = loadPsaFactory();
                }
                if (m_psa == null)
                {
                    throw new InvalidOperationException("psa==null");
                }
                return m_psa;
            }
        }

        private static Psafactory loadPsaFactoryFromFile(string file)
        {
            Logger.Debug("start load psa factory from file", file);
            try
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(file);
                foreach (Type type in assembly.GetTypes())
                {
                    // IsSubclassOf is false for Psafactory itself, so only concrete derived
                    // plug-in types get through.
                    if (type.IsAbstract || !type.IsSubclassOf(typeof(Psafactory)))
                    {
                        continue;
                    }
                    Logger.Debug("Create psa factory from type", type.ToString());
                    try
                    {
                        // CreateInstance needs a public parameterless constructor. If one type
                        // fails to construct, the error is logged and the next type in the
                        // assembly is tried.
                        Psafactory f = (Psafactory)Activator.CreateInstance(type);
                        if (f != null)
                        {
                            return f;
                        }
                    }
                    catch(Exception e)
                    {
                        Logger.IgnoreError(e);
                    }
                }
            }
            catch (Exception e)
            {
                // A file that cannot be loaded or whose types cannot be listed gives null, so the
                // caller moves on to the next file.
                Logger.IgnoreError(e);
            }
            return null;
        }
        
        private static Psafactory loadPsaFactory()
        {
            Logger.Debug("loadPsaFactory");
            try
            {
                System.Version ver = Config.getPSAVersion();
                if (ver == null)
                {
                    // This is thrown inside the try, so the catch below rewraps it. The caller
                    // then sees "Cannot load psa factory [Plesk not found!]".
                    throw new ApplicationException("Plesk not found!");
                }
                Logger.Info(String.Format("Load factory for psa version {0}", ver));

                // Version-specific candidates, named from the "PsaFactory{0}.dll" pattern and the
                // detected version, are tried before any generic match.
                string[] files = AssemblyLoader.GetAssemblyFilesByVersion(Config.WorkDirectory,  "PsaFactory{0}.dll", ver);
                foreach(string file in files)
                {
                    Psafactory f = loadPsaFactoryFromFile(file);
                    if (f != null)
                    {
                        Logger.Debug("versionned psa factory is loaded from file", file);
                        return f;
                    }
                }

                // Fallback search over every PsaFactory*.dll in the work directory. It can include
                // files the versioned search already tried.
                files = AssemblyLoader.GetAssemblyFiles(Config.WorkDirectory, "PsaFactory*.dll");
                foreach (string file in files)
                {
                    Psafactory f = loadPsaFactoryFromFile(file);
                    if (f != null)
                    {
                        Logger.Debug("common psa factory is loaded from file", file);
                        return f;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in the search is rewrapped with the original as inner exception,
                // logged, and rethrown to the reader of psa.
                Exception ex = new ApplicationException(String.Format("Cannot load psa factory [{0}]",e.Message), e);
                Logger.Error(ex.Message,e);
                throw ex;
            }
            // Reached only when no candidate file yields a factory. It sits outside the try, so
            // this message is not rewrapped.
            throw new ApplicationException("Could not find psa factory");
        }

        public abstract IPSADatabase db
        {
            get;
        }

        public abstract IPSADatabase newMySqlDatabase(String mysqlHost, String mysqlLogin, String mysqlPassword, int mysqlPort);

        public abstract String execCreationUtil(String cuName, String args);

        public abstract String getConfig(String paramName);

        public abstract String setConfig(String paramName, String value);

        public abstract int get_ConfigDWORD(string paramName);

        public abstract void set_ConfigDWORD(string paramName, int value);

        /// <summary>
        /// The array is passed by ref, so an implementation may replace it rather than change it in
        /// place.
        /// </summary>
        public abstract void encrypt(ref byte[] array);

        public abstract void decrypt(ref byte[] array);

        public abstract String BuildVersion
        {
            get;
        }

        public abstract bool isVps
        {
            get;
        }

        public abstract String ComponentVersionInfo(string compName);

        public abstract string dumpUserCronSettings(String userName);

        public abstract bool IsSpamAssassinInstalled
        {
            get;
        }
    }
}
