/*
 * Remembers, per user in the registry, the update version the user last chose not to be shown, and
 * tells callers whether a newly found version is at or below it. A missing key, a blank or
 * unparseable value, or a registry error all mean the update is shown.
 */
using System;
using Microsoft.Win32;

namespace AudioVideoEditor.Services;

internal static class UpdatePreference
{
    private const string RegistryPath = @"Software\AVOTF\Updates";
    private const string DoNotShowVersionKey = "DoNotShowVersion";

    public static bool ShouldSkipUpdate(Version? latestVersion)
    {
        if (latestVersion is null)
        {
            return false;
        }

        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            if (key is null)
            {
                return false;
            }

            if (key.GetValue(DoNotShowVersionKey) is not string storedVersion || string.IsNullOrWhiteSpace(storedVersion))
            {
                return false;
            }

            if (!Version.TryParse(storedVersion, out Version? doNotShowVersion))
            {
                return false;
            }

            // A stored 2.1.0 hides 2.0.5 and 2.1.0 but not 2.2. A stored 2.1 does not hide 2.1.0,
            // because Version treats a missing build part as lower.
            return doNotShowVersion >= latestVersion;
        }
        catch
        {
            return false;
        }
    }

    public static void SaveDoNotShowUpdate(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            // The string is stored without checking; one that later fails Version.TryParse hides
            // nothing.
            key?.SetValue(DoNotShowVersionKey, version);
        }
        catch
        {
        }
    }

    public static void ClearPreference()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: true);
            key?.DeleteValue(DoNotShowVersionKey, throwOnMissingValue: false);
        }
        catch
        {
        }
    }
}
