/*
 * Keeps the exhibit-sticker defaults and the update manifest address in one JSON file under the
 * user's local application data folder. The values are loaded once into a static cache, and the
 * whole cached object is written back after each change. Every getter and setter goes through
 * GetOrLoad, so the first call of any kind reads the file. Each setter then calls Persist, which
 * rewrites the file. Read and write failures are swallowed, so callers always get values, falling
 * back to the built-in defaults.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace AudioVideoEditor.Services
{
    internal static class AppSettingsStore
    {
        private const string DefaultStyleValue = "None";
        private const double DefaultOffsetValue = 8;
        private const double DefaultSizeValue = 300;

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver()
        };

        private static SettingsData? _cache;

        /// <summary>
        /// Loads the settings, or defaults if there are none, and writes them back at once. A
        /// missing file is created, and properties absent from an older file are written out with
        /// their defaults.
        /// </summary>
        public static void EnsureDefaults()
        {
            GetOrLoad();
            Persist();
        }

        public static string GetDefaultExhibitStickerStyle()
            => GetOrLoad().DefaultExhibitStickerStyle;

        public static double GetDefaultExhibitStickerOffset()
            => GetOrLoad().DefaultExhibitStickerOffset;

        public static double GetDefaultExhibitStickerSize()
            => GetOrLoad().DefaultExhibitStickerSize;

        public static string GetUpdateManifestUrl()
            => GetOrLoad().UpdateManifestUrl;

        public static void SetDefaultExhibitStickerStyle(string? value)
        {
            // Blank or whitespace-only input resets the style to "None"; other input is stored
            // trimmed, so " Round " becomes "Round".
            GetOrLoad().DefaultExhibitStickerStyle = string.IsNullOrWhiteSpace(value)
                ? DefaultStyleValue
                : value.Trim();
            Persist();
        }

        public static void SetDefaultExhibitStickerOffset(double value)
        {
            // Offset and size are stored as given, with no range check.
            GetOrLoad().DefaultExhibitStickerOffset = value;
            Persist();
        }

        public static void SetDefaultExhibitStickerSize(double value)
        {
            GetOrLoad().DefaultExhibitStickerSize = value;
            Persist();
        }

        /// <summary>
        /// Once set, the cache is never reloaded, so edits made to the file while the app runs are
        /// not seen.
        /// </summary>
        private static SettingsData GetOrLoad()
        {
            if (_cache != null)
                return _cache;

            _cache = LoadFromDisk();
            return _cache;
        }

        private static void Persist()
        {
            if (_cache == null)
                return;

            SaveToDisk(_cache);
        }

        private static SettingsData LoadFromDisk()
        {
            try
            {
                var filePath = GetSettingsFilePath();
                if (!File.Exists(filePath))
                    return new SettingsData();

                var raw = File.ReadAllText(filePath).Trim();

                // Repair doubly-encoded JSON: if the file is a JSON string whose
                // value is itself JSON, unwrap it and delete the broken file.
                if (raw.Length >= 2 && raw[0] == '"' && raw[raw.Length - 1] == '"')
                {
                    // Strips the outer quotes and unescapes only \" and \\, so "{\"a\":1}" becomes
                    // {"a":1}; other JSON escapes are left as they are.
                    raw = raw.Substring(1, raw.Length - 2)
                              .Replace("\\\"", "\"")
                              .Replace("\\\\", "\\");

                    // The file stays gone until the next Persist writes the repaired settings
                    // back; until then they exist only in the cache.
                    try { File.Delete(filePath); } catch { }
                }

                // Anything that is not a JSON object after trimming, including an empty file,
                // yields defaults instead of an error.
                if (raw.Length == 0 || raw[0] != '{')
                    return new SettingsData();

                // A literal null document deserializes to null, hence the fallback.
                return JsonSerializer.Deserialize<SettingsData>(raw, JsonOptions) ?? new SettingsData();
            }
            catch
            {
                return new SettingsData();
            }
        }

        private static void SaveToDisk(SettingsData settings)
        {
            try
            {
                var json = JsonSerializer.Serialize(settings, JsonOptions);
                // Write failures are ignored, so a failed save leaves the cache changed but the
                // file as it was.
                File.WriteAllText(GetSettingsFilePath(), json);
            }
            catch
            {
            }
        }

        private static string GetSettingsFilePath()
        {
            var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var appFolder = Path.Combine(localAppDataPath, "AudioVideoEditor");
            // Runs on every load and save so both can assume the folder exists; CreateDirectory
            // does nothing when it is already there.
            Directory.CreateDirectory(appFolder);
            return Path.Combine(appFolder, "settings.json");
        }

        private sealed class SettingsData
        {
            public string DefaultExhibitStickerStyle { get; set; } = DefaultStyleValue;
            public double DefaultExhibitStickerOffset { get; set; } = DefaultOffsetValue;
            public double DefaultExhibitStickerSize { get; set; } = DefaultSizeValue;
            /// <summary>
            /// These initializers are also the values kept when the file lacks a property.
            /// </summary>
            public string UpdateManifestUrl { get; set; } = UpdateService.VersionUrl;
        }
    }
}
