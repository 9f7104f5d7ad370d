using System;

namespace AudioVideoEditor.Models
{
    /// <summary>
    /// What the update manifest offers, against the running version.
    /// </summary>
    public sealed class UpdateResult
    {
        public UpdateResult(Version currentVersion, Version latestVersion, string downloadUrl, bool mandatory, string? releaseNotes, string? sha256)
        {
            CurrentVersion = currentVersion;
            LatestVersion = latestVersion;
            DownloadUrl = downloadUrl;
            Mandatory = mandatory;
            ReleaseNotes = releaseNotes;
            Sha256 = sha256;
        }

        public Version CurrentVersion { get; }

        public Version LatestVersion { get; }

        public string DownloadUrl { get; }

        public bool Mandatory { get; }

        public string? ReleaseNotes { get; }

        public string? Sha256 { get; }

        public bool IsUpdateAvailable => LatestVersion > CurrentVersion;
    }

    public enum UpdateWorkflowState
    {
        Idle,
        Checking,
        UpdateAvailable,
        Downloading,
        Installing,
        Failed
    }
}
