/*
 * Holds feature flags and values sent from the HTML side as JSON, in one static dictionary shared
 * by all callers. Initialize parses the payload's "features" object and marks the store ready.
 * Until then, or after Reset, every getter returns false or its default. Values keep their JSON
 * kind: booleans become bool, numbers double, strings string, and anything else its raw JSON text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace AudioVideoEditor.Services
{
    /// <summary>
    /// Manager for storing and managing feature flags between HTML and C#
    /// </summary>
    public static class FeatureManager
    {
        // Available features
        public const string FEATURE_TRIM = "trim";
        public const string FEATURE_SEGMENTS = "segments";
        public const string FEATURE_SCREENSHOT = "screenshot";
        public const string FEATURE_REDACTION_MODE = "redaction_mode";
        public const string FEATURE_PLAYBACK_SPEED = "playback_speed";
        public const string FEATURE_EXHIBIT_STICKER = "exhibit_sticker";

        /// <summary>
        /// Uses the default ordinal comparer, so feature names must match the payload's case
        /// exactly.
        /// </summary>
        private static Dictionary<string, object> _features = new Dictionary<string, object>();
        private static bool _isInitialized = false;

        /// <summary>
        /// Initializes feature flags from JSON payload from HTML
        /// </summary>
        public static bool Initialize(string payloadJson)
        {
            try
            {
                // Cleared before parsing, so a payload that fails to parse leaves the store empty
                // while _isInitialized keeps its earlier value.
                _features.Clear();

                using (var document = JsonDocument.Parse(payloadJson))
                {
                    var root = document.RootElement;
                    // A payload without "features" still succeeds, with no flags set; a "features"
                    // value that is not an object makes EnumerateObject throw, so Initialize
                    // returns false.
                    if (root.TryGetProperty("features", out var featuresElement))
                    {
                        foreach (var property in featuresElement.EnumerateObject())
                        {
                            object value = property.Value.ValueKind switch
                            {
                                JsonValueKind.True => true,
                                JsonValueKind.False => false,
                                JsonValueKind.Number => property.Value.GetDouble(),
                                JsonValueKind.String => property.Value.GetString() ?? "",
                                _ => property.Value.GetRawText()
                            };
                            // A name that repeats keeps the last value seen.
                            _features[property.Name] = value;
                        }
                    }

                    _isInitialized = true;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if a feature is enabled
        /// </summary>
        public static bool IsFeatureEnabled(string featureName)
        {
            if (!_isInitialized)
                return false;

            if (_features.TryGetValue(featureName, out var value))
            {
                // Only a true JSON boolean enables a feature; the string "true" or the number 1
                // does not.
                bool boolValue = value is bool b && b;
                return value is bool && boolValue;
            }

            return false;
        }

        /// <summary>
        /// Gets a numeric feature value
        /// </summary>
        public static double GetNumericFeature(string featureName, double defaultValue = 1.0)
        {
            if (!_isInitialized)
                return defaultValue;

            if (_features.TryGetValue(featureName, out var value))
            {
                // Only JSON numbers count here; a string such as "1.5" yields the default.
                if (value is double doubleValue)
                    return doubleValue;
                
                if (value is int intValue)
                    return intValue;
            }

            return defaultValue;
        }

        /// <summary>
        /// Gets a string feature value
        /// </summary>
        public static string GetStringFeature(string featureName, string defaultValue = "")
        {
            if (!_isInitialized)
                return defaultValue;

            if (_features.TryGetValue(featureName, out var value))
            {
                // Any stored kind is turned into text: true gives "True", the number 2 gives "2",
                // and objects or arrays give their raw JSON.
                return value?.ToString() ?? defaultValue;
            }

            return defaultValue;
        }

        /// <summary>
        /// Gets all features as a dictionary
        /// </summary>
        public static Dictionary<string, object> GetAllFeatures()
        {
            // Returns a shallow copy, so callers cannot add or remove entries in the store itself.
            return new Dictionary<string, object>(_features);
        }

        /// <summary>
        /// Resets all features
        /// </summary>
        public static void Reset()
        {
            _features.Clear();
            _isInitialized = false;
        }

        /// <summary>
        /// Checks if FeatureManager is initialized
        /// </summary>
        public static bool IsInitialized => _isInitialized;
    }
}
