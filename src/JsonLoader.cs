/*
 * Loads every .json file in a translation folder under the BepInEx config path into
 * BrivovelTranslator.translations. loadJson creates the folder if needed, records it in
 * defaultPath and loads; justDefaultPath only records the path, and createDefaultPath also creates
 * the folder. Each file's base name is its language key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using LitJson;

namespace ZalraRio
{
    public class JsonLoader
    {
        public string defaultPath = string.Empty;

        public void loadJson()
        {
            string path = GetTranslationPath(); EnsureDirectory(path); defaultPath = path; LoadTranslations(path);
        }
        public void justDefaultPath() { defaultPath = GetTranslationPath(); }
        public void createDefaultPath() { string path = GetTranslationPath(); EnsureDirectory(path); defaultPath = path; }
        private static string GetTranslationPath() { return Path.Combine(Paths.ConfigPath, "ZalraRio-translation"); }
        /// <summary>
        /// A creation failure is logged, not thrown; LoadTranslations then finds no folder and
        /// returns.
        /// </summary>
        private static void EnsureDirectory(string path) { if (Directory.Exists(path)) return; try { Directory.CreateDirectory(path); } catch (Exception e) { ModLog.Error("Failed to create translation directory '" + path + "': " + e); } }
        private static void LoadTranslations(string path)
        {
            if (!Directory.Exists(path)) return; string[] files; try { files = Directory.GetFiles(path, "*.json"); } catch (Exception e) { ModLog.Error("Failed to enumerate translation files: " + e); return; }
            // The table is cleared only after enumeration succeeds, so a failed listing keeps the
            // old translations; file names that differ only in case share one language entry, so
            // one replaces the other.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase); BrivovelTranslator.translations.Clear();
            for (int i = 0; i < files.Length; i++)
            {
                string file = files[i];
                try
                {
                    // A file that cannot be read or parsed, or has a null root, is logged and
                    // skipped, and the other files still load.
                    string text = File.ReadAllText(file); JsonData data = JsonMapper.ToObject(text); if (data == null) throw new InvalidDataException("JSON root is null.");
                    Dictionary<string, string> dict = new Dictionary<string, string>(StringComparer.Ordinal);
                    // Empty keys are skipped and null values become empty strings; other values
                    // are stored as their ToString text.
                    foreach (string key in data.Keys) { if (string.IsNullOrEmpty(key)) continue; JsonData value = data[key]; dict[key] = value != null ? value.ToString() : string.Empty; }
                    string language = Path.GetFileNameWithoutExtension(file); if (!string.IsNullOrWhiteSpace(language)) BrivovelTranslator.translations[language] = dict;
                }
                catch (Exception e) { ModLog.Error("Failed to load translation file '" + file + "': " + e); }
            }
        }
    }
}
