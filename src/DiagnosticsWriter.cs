/*
 * Writes a named diagnostic report as UTF-8 text without a byte-order mark, and only while full
 * diagnostics are enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZalraRio
{
    internal static class DiagnosticsWriter
    {
        internal static void WriteList(string fileName, IEnumerable<string> values)
        {
            if (!ConstructionConfig.FullDiagnosticsEnabled) return;
            try
            {
                DiagnosticReportPaths.EnsureDirectory();
                // Each report starts with the runtime identity line, a UTC timestamp in round-trip
                // format and a blank line, so every file can be matched to the build that wrote
                // it.
                List<string> lines = new List<string>
                {
                    RuntimeBuildIdentity.Describe(),
                    "UTC=" + DateTime.UtcNow.ToString("O"),
                    string.Empty
                };
                // A null list still produces a file with only the header.
                if (values != null) lines.AddRange(values);
                // Any exception here, including from directory creation, is caught below and
                // warned once per file name, so a failing report does not interrupt the caller.
                File.WriteAllLines(DiagnosticReportPaths.GetPath(fileName), lines.ToArray(), new UTF8Encoding(false));
            }
            catch (Exception exception) { ModLog.WarningOnce("diag-write:" + fileName, "Could not write diagnostic report '" + fileName + "': " + exception.Message); }
        }
    }
}
