/*
 * Builds paths for diagnostic reports inside a fixed subfolder of the BepInEx config directory.
 */
using System.IO;
using BepInEx;

namespace ZalraRio
{
    internal static class DiagnosticReportPaths
    {
        internal const string DirectoryName = "ZalraRio-diagnostics";

        internal static string DirectoryPath
        {
            get { return Path.Combine(Paths.ConfigPath, DirectoryName); }
        }

        internal static string GetPath(string fileName)
        {
            return Path.Combine(DirectoryPath, fileName);
        }

        /// <summary>
        /// Writers call this before each write; creating a directory that already exists is not an
        /// error, so repeated calls are fine.
        /// </summary>
        internal static string EnsureDirectory()
        {
            Directory.CreateDirectory(DirectoryPath);
            return DirectoryPath;
        }
    }
}
