/*
 * File system helpers shared by the migrator parts.
 */
using System;
using System.IO;

namespace ForeignMigratorCore
{
    public class FileUtils
    {
        public static bool IsFileExists(string path)
        {
            return File.Exists(path);
        }

        public static bool IsDirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// A missing folder has no files.
        /// </summary>
        public static string[] GetFiles(string directory, string pattern)
        {
            return Directory.Exists(directory) ? Directory.GetFiles(directory, pattern) : new string[0];
        }

        /// <summary>
        /// With clean, a folder that is there already is emptied first.
        /// </summary>
        public static void CreateDirectory(string path, bool clean)
        {
            if (clean && Directory.Exists(path))
                RemoveDirectory(path, true);
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Read-only files are made writable so that they can go too.
        /// </summary>
        public static void RemoveDirectory(string path, bool recursive)
        {
            if (!Directory.Exists(path))
                return;
            if (recursive)
                foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                    File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(path, recursive);
        }

        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }

        /// <summary>
        /// Deletes every file of that name in the folder and all folders below it.
        /// </summary>
        public static void DeleteAllFileEntiresFromTree(string directory, string fileName)
        {
            foreach (string file in Directory.GetFiles(directory, fileName, SearchOption.AllDirectories))
                DeleteFile(file);
        }

        /// <summary>
        /// The path of fullPath below baseDirectory, without a leading separator.
        /// </summary>
        public static string ReletivePath(string baseDirectory, string fullPath)
        {
            string fullBase = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(fullPath);
            if (!full.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(String.Format("'{0}' is not inside '{1}'", fullPath, baseDirectory));
            return full.Substring(fullBase.Length);
        }
    }
}
