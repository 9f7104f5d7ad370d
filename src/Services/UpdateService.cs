using System;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using AudioVideoEditor.Models;

namespace AudioVideoEditor.Services;

/// <summary>
/// One HttpClient is shared for the process to reuse connections.
/// </summary>
internal static class UpdateService
{
    private static readonly HttpClient _http = new HttpClient();
    // The default address of the update manifest; the address in use is the settings file's
    // UpdateManifestUrl, read at each check.
    internal const string VersionUrl = "https://avotf.updates.example/updates/version.json";

    public static async Task<UpdateResult?> CheckForUpdatesAsync()
    {
        try
        {
            // 1. Download the version.json manifest
            string json = await _http.GetStringAsync(AppSettingsStore.GetUpdateManifestUrl()).ConfigureAwait(false);

            using JsonDocument doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // 2. Parse required fields
            string? latestVersionStr = root.TryGetProperty("latest_version", out var verEl) ? verEl.GetString() : null;
            string? downloadUrl     = root.TryGetProperty("download_url", out var urlEl) ? urlEl.GetString() : null;
            string? mandatoryStr    = root.TryGetProperty("mandatory", out var manEl) ? manEl.ToString() : null;
            string? releaseNotes    = root.TryGetProperty("release_notes", out var relEl) ? relEl.GetString() : null;
            string? sha256          = root.TryGetProperty("sha256", out var shaEl) ? shaEl.GetString() : null;

            // A missing or malformed latest_version makes the whole check return null, the same as
            // a network failure.
            if (!Version.TryParse(latestVersionStr, out Version? latestVersion))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                return null;
            }

            // 3. Compare with the currently running version
            Version runningVersion = Assembly.GetExecutingAssembly().GetName().Version!;
            var currentVersion = new Version(runningVersion.Major, runningVersion.Minor, runningVersion.Build);

            // 3.5 Determine if this is a mandatory update
            bool.TryParse(mandatoryStr, out bool isMandatory);

            // 4. Build result
            return new UpdateResult(currentVersion, latestVersion, downloadUrl, isMandatory, releaseNotes, sha256);
        }
        catch (Exception)
        {
            // Silent catch: updates must never crash the app
            return null;
        }
    }
}
