/*
 * Logging front end that writes through the BepInEx log source once Initialize has supplied one.
 * Before that, or after Reset, it falls back to Unity's console with a [ZalraRio] prefix. The Once
 * variants record keys in a shared set guarded by a lock, so each key logs at most once until
 * Reset clears the set. Debug output is dropped unless full diagnostics are enabled.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace ZalraRio
{
    internal static class ModLog
    {
        private static readonly HashSet<string> OnceKeys = new HashSet<string>(System.StringComparer.Ordinal);
        private static readonly object OnceLock = new object();
        private static ManualLogSource _logger;

        internal static void Initialize(ManualLogSource logger)
        {
            // A null logger is ignored, so an existing logger is kept.
            if (logger != null) _logger = logger;
        }

        internal static void Reset()
        {
            lock (OnceLock)
            {
                OnceKeys.Clear();
            }
            _logger = null;
        }

        internal static void Info(string message) { Write(LogLevel.Info, message); }
        internal static void Warning(string message) { Write(LogLevel.Warning, message); }
        internal static void Error(string message) { Write(LogLevel.Error, message); }

        internal static void Debug(string category, string message)
        {
            if (!ConstructionConfig.FullDiagnosticsEnabled) return;
            Write(LogLevel.Debug, string.IsNullOrEmpty(category) ? message : "[" + category + "] " + message);
        }

        internal static void WarningOnce(string key, string message)
        {
            // Keys are prefixed by level, so the same key logs once as a warning and separately
            // once as an error.
            if (TryRegisterOnce("w:" + key)) Warning(message);
        }

        internal static void ErrorOnce(string key, string message)
        {
            if (TryRegisterOnce("e:" + key)) Error(message);
        }

        internal static void DebugOnce(string key, string category, string message)
        {
            // Checking the flag first keeps a suppressed debug message from using up its key, so
            // it can still log once after diagnostics are turned on.
            if (ConstructionConfig.FullDiagnosticsEnabled && TryRegisterOnce("d:" + key)) Debug(category, message);
        }

        private static bool TryRegisterOnce(string key)
        {
            if (string.IsNullOrEmpty(key)) return true;
            lock (OnceLock)
            {
                return OnceKeys.Add(key);
            }
        }

        private static void Write(LogLevel level, string message)
        {
            message = message ?? string.Empty;
            if (_logger != null)
            {
                _logger.Log(level, message);
                return;
            }

            string line = "[ZalraRio] " + message;
            // Fatal goes to LogError together with Error, and every level other than Warning goes
            // to Log.
            if (level == LogLevel.Error || level == LogLevel.Fatal) UnityEngine.Debug.LogError(line);
            else if (level == LogLevel.Warning) UnityEngine.Debug.LogWarning(line);
            else UnityEngine.Debug.Log(line);
        }
    }
}
