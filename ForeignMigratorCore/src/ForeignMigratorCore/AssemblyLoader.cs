/*
 * Loads add-on libraries on demand. The static constructor hooks AppDomain.AssemblyResolve, so
 * when the runtime cannot bind an assembly the resolver first looks for an already loaded one with
 * the same file name. If none is found, it tries "<name>.dll" in the work directory, then the PMM
 * install folder, the Zalnotor bin folder and finally the system directory. Every successful
 * LoadAssembly is recorded in a shared list, so later requests for the same name reuse that
 * instance. Init must run before any binding is needed. The two file-listing methods validate
 * their arguments and search a directory by pattern, one of them trying progressively shorter
 * version strings.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using ForeignMigratorCore.Logger;

namespace ForeignMigratorCore
{
    public class AssemblyLoader
    {
        /// <summary>
        /// Null until the first successful load. It then holds every assembly returned by
        /// LoadAssembly, including those loaded by the resolver itself.
        /// </summary>
        private static ArrayList m_assemblies;

        static AssemblyLoader()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver);
        }

        /// <summary>
        /// Touching the class runs the static constructor once, so the resolve handler is in place
        /// before any dependent type is bound.
        /// </summary>
        public static void Init()
        {
            // Just to trigger class static members init
        }

        /// <summary>
        /// Returns null for a missing file (without logging) or a failed load (logged at debug
        /// level). It does not throw.
        /// </summary>
        public static Assembly LoadAssembly(string fileName)
        {
            if (File.Exists(fileName))
            {
                try
                {
                    Assembly assembly = Assembly.LoadFrom(fileName);
                    if (m_assemblies == null)
                    {
                        m_assemblies = new ArrayList();
                    }
                    m_assemblies.Add(assembly);
                    return assembly;
                }
                catch (Exception e)
                {
                    Logger.Logger.Debug("AssemblyLoader::LoadAssembly failed", e.Message);
                }
            }
            return null;
        }

        public static string[] GetAssemblyFiles(string directory, string filenamePattern)
        {
            if (directory == null)
            {
                throw new ArgumentNullException("directory");
            }
            if (directory == string.Empty)
            {
                throw new ArgumentException("Argument 'directory' contains empty string");
            }
            if (filenamePattern == null)
            {
                throw new ArgumentNullException("filenamePattern");
            }
            if (filenamePattern == string.Empty)
            {
                throw new ArgumentException("Argument 'filenamePattern' contains empty string");
            }
            return FileUtils.GetFiles(directory, filenamePattern);
        }

        public static string[] GetAssemblyFilesByVersion(string directory, string filenamePattern, Version version)
        {
            if (directory == null)
            {
                throw new ArgumentNullException("directory");
            }
            if (directory == string.Empty)
            {
                throw new ArgumentException("Argument 'directory' contains empty string");
            }
            if (filenamePattern == null)
            {
                throw new ArgumentNullException("filenamePattern");
            }
            if (filenamePattern == string.Empty)
            {
                throw new ArgumentException("Argument 'filenamePattern' contains empty string");
            }
            if (version == null)
            {
                throw new ArgumentNullException("version");
            }
            for (int j = version.Revision; j >= 0; j--)
            {
                string[] files = FileUtils.GetFiles(directory, string.Format(filenamePattern, string.Format("{0}{1}{2}{3}", version.Major, version.Minor, version.Build, j)));
                if (files.Length > 0)
                {
                    return files;
                }
            }
            for (int i = version.Build; i >= 0; i--)
            {
                string[] files = FileUtils.GetFiles(directory, string.Format(filenamePattern, string.Format("{0}{1}{2}", version.Major, version.Minor, i)));
                if (files.Length > 0)
                {
                    return files;
                }
            }
            return FileUtils.GetFiles(directory, string.Format(filenamePattern, string.Format("{0}{1}", version.Major, version.Minor)));
        }

        private static Assembly AssemblyResolver(object sender, ResolveEventArgs args)
        {
            Assembly assembly = null;
            string assemblyName = args.Name.Split(',')[0];
            if (m_assemblies != null)
            {
                for (int i = 0; i < m_assemblies.Count; i++)
                {
                    assembly = (m_assemblies[i] as Assembly);
                    // The comparison ignores case and looks only at the loaded file's name, so
                    // version and culture in the request play no part.
                    if (assembly != null && string.Compare(assemblyName, Path.GetFileNameWithoutExtension(assembly.Location), true) == 0)
                    {
                        return assembly;
                    }
                    assembly = null;
                }
            }
            // ".dll" is appended unless the name already ends in exactly ".dll".
            if (string.Compare(Path.GetExtension(assemblyName), ".dll") != 0)
            {
                assemblyName += ".dll";
            }
            // Each later location is tried only while nothing has been found, so the first hit
            // wins, and that hit is recorded by LoadAssembly.
            if (assembly == null && MigratorConfig.WorkDirectory != null)
            {
                string fileName = Path.Combine(MigratorConfig.WorkDirectory, assemblyName);
                assembly = LoadAssembly(fileName);
            }
            if (assembly == null && MigratorConfig.PMMSafeInstallDir != null)
            {
                string fileName = Path.Combine(MigratorConfig.PMMSafeInstallDir, assemblyName);
                assembly = LoadAssembly(fileName);
            }
            if (assembly == null && MigratorConfig.ZalnotorBinDir != null)
            {
                string fileName = Path.Combine(MigratorConfig.ZalnotorBinDir, assemblyName);
                assembly = LoadAssembly(fileName);
            }
            // The system directory is the only location whose successful load is logged.
            if (assembly == null)
            {
                string fileName = Path.Combine(Environment.SystemDirectory, assemblyName);
                assembly = LoadAssembly(fileName);
                if (assembly != null)
                {
                    Logger.Logger.Info(string.Format("Assembly '{0}' loaded from '{1}'", assemblyName, Environment.SystemDirectory));
                }
            }
            if (assembly == null)
            {
                Logger.Logger.Error(string.Format("Could not load assembly '{0}'", assemblyName));
            }
            // Returning null lets the runtime raise its usual load failure.
            return assembly;
        }
    }
}
