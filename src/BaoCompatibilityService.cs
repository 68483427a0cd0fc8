/*
 * Reports whether the plugin with BaoGuid is loaded by checking BepInEx's Chainloader plugin
 * table. It also formats that state, with the plugin's version, for logs and diagnostic reports.
 */
using BepInEx.Bootstrap;

namespace ZalraRio
{
    internal static class BaoCompatibilityService
    {
        internal const string BaoGuid = "brivovel.beldevio.BrivovelAbsoluteOverhaul";

        internal static bool IsPresent
        {
            get { return Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(BaoGuid); }
        }

        internal static string Describe()
        {
            if (!IsPresent) return "absent (standalone mode)";
            // Any exception while reading the entry after the presence check falls back to plain
            // "present".
            try
            {
                BepInEx.PluginInfo info = Chainloader.PluginInfos[BaoGuid];
                return "present " + (info != null && info.Metadata != null ? info.Metadata.Version.ToString() : "unknown-version");
            }
            catch { return "present"; }
        }
    }
}
