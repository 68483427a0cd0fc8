/*
 * Produces a one-line identity for the running plugin. When diagnostics are enabled, it also
 * writes that identity with a timestamp to its own report file at startup.
 */
using System;
using System.Reflection;
using System.Text;

namespace ZalraRio
{
    internal static class RuntimeBuildIdentity
    {
        internal static string Describe()
        {
            Assembly assembly = typeof(Launch).Assembly;
            Version version = assembly.GetName().Version;
            // The module version ID identifies the compiled module, which tells apart builds that
            // carry the same version numbers; BAO presence is appended as well.
            return "ZalraRio " + Launch.PluginVersion + " | assembly=" + (version != null ? version.ToString() : "unknown") + " | mvid=" + assembly.ManifestModule.ModuleVersionId.ToString("D") + " | BAO=" + BaoCompatibilityService.Describe();
        }

        internal static void WriteDiagnosticStamp()
        {
            if (!ConstructionConfig.FullDiagnosticsEnabled) return;
            try
            {
                DiagnosticReportPaths.EnsureDirectory();
                // Unlike DiagnosticsWriter.WriteList, this writes its own plain text layout
                // without the shared header, because the identity is the whole content. A write
                // failure is warned once.
                StringBuilder text = new StringBuilder(512);
                text.AppendLine("ZALRARIO RUNTIME IDENTITY");
                text.AppendLine("UTC=" + DateTime.UtcNow.ToString("O"));
                text.AppendLine("Identity=" + Describe());
                System.IO.File.WriteAllText(DiagnosticReportPaths.GetPath("ZalraRio_RuntimeIdentity.txt"), text.ToString(), new UTF8Encoding(false));
            }
            catch (Exception exception) { ModLog.WarningOnce("runtime-identity-write", "Could not write runtime identity report: " + exception.Message); }
        }
    }
}
