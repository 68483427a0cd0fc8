/*
 * Holds the plugin's only configuration switch, bound from the BepInEx config file, and exposes it
 * as the flag that diagnostics and debug logging read.
 */
using BepInEx.Configuration;

namespace ZalraRio
{
    internal static class ConstructionConfig
    {
        private static ConfigEntry<bool> _fullDiagnostics;

        internal static bool FullDiagnosticsEnabled
        {
            // Reads false until Bind has run, so code called before binding sees diagnostics as
            // off.
            get { return _fullDiagnostics != null && _fullDiagnostics.Value; }
        }

        internal static void Bind(ConfigFile config)
        {
            if (config == null) return;
            _fullDiagnostics = config.Bind("Diagnostics", "Enable detailed diagnostics", false,
                "Writes detailed ZalraRio diagnostic reports and enables debug-level lifecycle logging. Local-only; does not affect gameplay or save data.");
        }
    }
}
