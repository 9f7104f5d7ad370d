using System.Reflection;
using System.Runtime.CompilerServices;
using AudioVideoEditor.Services;

namespace AudioVideoEditor.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// LocalApplicationData (where AppSettingsStore writes settings.json) is a temporary folder for the whole run.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ave-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }

    public static string SettingsFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AudioVideoEditor", "settings.json");

    /// <summary>
    /// Drops AppSettingsStore's process-wide cache, so the next read comes from the file, as at a new start.
    /// </summary>
    public static void RestartSettings(string? fileContent)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        if (fileContent == null) File.Delete(SettingsFile); else File.WriteAllText(SettingsFile, fileContent);
        typeof(AppSettingsStore).GetField("_cache", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
    }
}
