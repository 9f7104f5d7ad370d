/*
 * Shows an available update and, once the user confirms, downloads the installer, checks it
 * against the given SHA-256 hash, launches it and exits the app. The dialog's look follows the
 * shared UpdateCoordinator. Each state change is queued onto the dispatcher and applied by
 * ApplyCoordinatorState, and the constructor applies the current state right away, so a dialog
 * opened mid-download shows its progress. The primary button never closes the dialog; it starts
 * StartDownloadAsync, which reports progress, failure and installation only through the
 * coordinator. The do-not-show-again box stores or clears a skip preference for the offered
 * version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using AudioVideoEditor.Models;
using AudioVideoEditor.Services;

namespace AudioVideoEditor.Views
{
    /// <summary>
    /// Dialog shown when an update is available.
    /// Displays version info, release notes, download progress bar, and action buttons.
    /// Per requirements: does NOT install automatically — requires explicit user confirmation.
    /// </summary>
    internal sealed partial class UpdateDialog : ContentDialog
    {
        private readonly UpdateResult _result;
        private readonly EventHandler _coordinatorStateChanged;

        public UpdateDialog(UpdateResult result)
        {
            _result = result;

            // The named controls exist only after InitializeComponent, so the setup calls must
            // follow it.
            InitializeComponent();

            ApplyUpdateInfo();
            ConfigureMandatory();
            ConfigureDoNotShow();

            // Wire up Primary button (Download & Install) — intercept to start download
            this.PrimaryButtonClick += UpdateDialog_PrimaryButtonClick;

            // Subscribe to global coordinator so state persists across navigation
            _coordinatorStateChanged = (_, _) =>
                DispatcherQueue.TryEnqueue(ApplyCoordinatorState);
            // The handler always defers to the dispatcher queue, so it works whichever thread
            // raises StateChanged; it is kept in a field so the same delegate can be removed
            // later.
            UpdateCoordinator.Instance.StateChanged += _coordinatorStateChanged;

            // Unsubscribing on Unloaded stops the coordinator from keeping and updating a closed
            // dialog.
            Unloaded += (_, _) =>
                UpdateCoordinator.Instance.StateChanged -= _coordinatorStateChanged;

            // Reflect any in-flight state immediately
            ApplyCoordinatorState();
        }

        // ──────────────────────────────────────────────────────────
        // UI setup helpers
        // ──────────────────────────────────────────────────────────

        private void ApplyUpdateInfo()
        {
            CurrentVersionText.Text = _result.CurrentVersion?.ToString() ?? "Unknown";
            LatestVersionText.Text  = _result.LatestVersion?.ToString() ?? "Unknown";
            ReleaseNotesText.Text   = string.IsNullOrWhiteSpace(_result.ReleaseNotes)
                                        ? "No release notes provided."
                                        : _result.ReleaseNotes;

            // The hash line stays hidden when no hash was given; in that case StartDownloadAsync
            // refuses to install.
            if (!string.IsNullOrWhiteSpace(_result.Sha256))
            {
                Sha256Text.Text       = "SHA256: " + _result.Sha256;
                Sha256Text.Visibility = Visibility.Visible;
            }
        }

        private void ConfigureMandatory()
        {
            // For a mandatory update only the primary button stays usable; the idle and failed
            // branches of ApplyCoordinatorState keep the secondary button off as well.
            if (_result.Mandatory)
            {
                IsPrimaryButtonEnabled   = true;
                IsSecondaryButtonEnabled = false;
                DoNotShowCheck.IsEnabled = false;
            }
        }

        private void ConfigureDoNotShow()
        {
            // The box starts checked if the stored preference already skips this version; without
            // a latest version it keeps its XAML state.
            if (_result.LatestVersion != null)
                DoNotShowCheck.IsChecked =
                    UpdatePreference.ShouldSkipUpdate(_result.LatestVersion);
        }

        // ──────────────────────────────────────────────────────────
        // Do-not-show-again checkbox
        // ──────────────────────────────────────────────────────────

        private void DoNotShowCheck_Changed(object sender, RoutedEventArgs e)
        {
            // With no version to record, changes to the box do nothing.
            if (_result.LatestVersion == null) return;

            // Unchecking calls ClearPreference instead of removing an entry for this one version.
            if (DoNotShowCheck.IsChecked == true)
                UpdatePreference.SaveDoNotShowUpdate(_result.LatestVersion.ToString());
            else
                UpdatePreference.ClearPreference();
        }

        // ──────────────────────────────────────────────────────────
        // State synchronisation
        // ──────────────────────────────────────────────────────────

        private void ApplyCoordinatorState()
        {
            var coordinator = UpdateCoordinator.Instance;
            // Only the Failed branch sets the status colour to orange-red, and only the idle
            // branch sets it back to light blue, so the colour follows the latest state.
            switch (coordinator.State)
            {
                case UpdateWorkflowState.Downloading:
                    DownloadProgress.Visibility    = Visibility.Visible;
                    // ProgressPercent and StatusText are read when the queued call runs, so each
                    // update shows the newest values, not those of the change that queued it.
                    DownloadProgress.Value         = coordinator.ProgressPercent;
                    StatusTextBlock.Text           = coordinator.StatusText;
                    StatusTextBlock.Visibility     = Visibility.Visible;
                    IsPrimaryButtonEnabled         = false;
                    IsSecondaryButtonEnabled       = false;
                    break;

                case UpdateWorkflowState.Installing:
                    DownloadProgress.Visibility    = Visibility.Visible;
                    DownloadProgress.Value         = 100;
                    StatusTextBlock.Text           = "Installing update…";
                    StatusTextBlock.Visibility     = Visibility.Visible;
                    IsPrimaryButtonEnabled         = false;
                    IsSecondaryButtonEnabled       = false;
                    break;

                case UpdateWorkflowState.Failed:
                    DownloadProgress.Visibility    = Visibility.Collapsed;
                    StatusTextBlock.Text           = "Error: " + coordinator.ErrorMessage;
                    StatusTextBlock.Foreground     = new SolidColorBrush(Microsoft.UI.Colors.OrangeRed);
                    StatusTextBlock.Visibility     = Visibility.Visible;
                    IsPrimaryButtonEnabled         = true;
                    IsSecondaryButtonEnabled       = !_result.Mandatory;
                    break;

                // Any state not listed above is treated as idle.
                default: // Idle
                    DownloadProgress.Visibility    = Visibility.Collapsed;
                    DownloadProgress.Value         = 0;
                    StatusTextBlock.Visibility     = Visibility.Collapsed;
                    StatusTextBlock.Foreground     =
                        new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 79, 195, 247));
                    IsPrimaryButtonEnabled         = true;
                    IsSecondaryButtonEnabled       = !_result.Mandatory;
                    break;
            }
        }

        // ──────────────────────────────────────────────────────────
        // Primary button: cancel dialog close + start download
        // ──────────────────────────────────────────────────────────

        private void UpdateDialog_PrimaryButtonClick(
            ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Cancelling keeps the dialog open to show progress; clicks during a download or
            // install are ignored.
            args.Cancel = true;
            var state = UpdateCoordinator.Instance.State;
            if (state == UpdateWorkflowState.Downloading ||
                state == UpdateWorkflowState.Installing)
                return;
            // Not awaited: StartDownloadAsync catches its own errors and reports them through
            // SetFailed.
            _ = StartDownloadAsync();
        }

        // ──────────────────────────────────────────────────────────
        // Download + SHA256 verify + install
        // ──────────────────────────────────────────────────────────

        private async Task StartDownloadAsync()
        {
            // Both checks fail before any network access, which puts the dialog into the failed
            // state with the primary button enabled again.
            if (string.IsNullOrWhiteSpace(_result.DownloadUrl))
            {
                UpdateCoordinator.Instance.SetFailed("No download URL provided.");
                return;
            }
            // Without a SHA256 the download cannot be verified, so nothing is installed.
            if (string.IsNullOrWhiteSpace(_result.Sha256))
            {
                UpdateCoordinator.Instance.SetFailed("No SHA256 provided; the update cannot be verified.");
                return;
            }

            var coordinator = UpdateCoordinator.Instance;

            try
            {
                // The name comes from the address's path, without its query string; an address
                // that ends in no name gets a default one.
                string fileName = Path.GetFileName(new Uri(_result.DownloadUrl).LocalPath);
                if (string.IsNullOrEmpty(fileName)) fileName = "AudioVideoEditorUpdate.exe";
                // The file goes to the temp folder, and File.Create in the download overwrites any
                // earlier file with that name.
                string tempFile = Path.Combine(Path.GetTempPath(), fileName);

                // ── Download with per-chunk progress (driven via coordinator) ──
                await DownloadWithProgressAsync(_result.DownloadUrl, tempFile, percent =>
                {
                    // Each progress value is posted to the dispatcher queue instead of being set
                    // directly.
                    DispatcherQueue.TryEnqueue(() =>
                        coordinator.SetDownloading(percent, $"Downloading… {percent}%"));
                });

                // ── SHA256 integrity verification ──────────────────────────────
                if (!string.IsNullOrWhiteSpace(_result.Sha256))
                {
                    coordinator.SetDownloading(100, "Verifying integrity…");
                    // Dashes, spaces and case are stripped from the given hash so that "AB-CD" and
                    // "abcd" both match the computed hex.
                    string expected = _result.Sha256
                        .Replace("-", "").Replace(" ", "").ToLowerInvariant();

                    string actual;
                    await using (var fs = File.OpenRead(tempFile))
                    {
                        byte[] hashBytes = await SHA256.Create().ComputeHashAsync(fs);
                        // BitConverter gives dash-separated upper-case hex such as "0A-1B", which
                        // is normalized the same way.
                        actual = BitConverter.ToString(hashBytes)
                            .Replace("-", "").ToLowerInvariant();
                    }

                    if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
                    {
                        // The unverified file is removed, with any delete error ignored, and the
                        // throw lands in the catch below, which reports it.
                        try { File.Delete(tempFile); } catch { }
                        throw new InvalidDataException(
                            "Integrity check failed (SHA256 mismatch).");
                    }
                }

                // ── Switch to Installing ───────────────────────────────────────
                coordinator.SetInstalling();
                await Task.Delay(400); // brief visual pause

                // ── Launch installer ───────────────────────────────────────────
                LaunchInstaller(tempFile);
                // The app ends with code 0 right after starting the installer; nothing after this
                // line runs.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // Every failure from naming, downloading, hashing or launching ends here, and the
                // exception's message is shown in the dialog.
                coordinator.SetFailed(ex.Message);
            }
        }

        // ──────────────────────────────────────────────────────────
        // Helpers
        // ──────────────────────────────────────────────────────────

        private static void LaunchInstaller(string path)
        {
            // Only .exe files get the silent-install switches; other types, such as .msi, open
            // through the shell with no arguments.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            var psi = new ProcessStartInfo { FileName = path, UseShellExecute = true };
            if (ext == ".exe")
                psi.Arguments = "/verysilent /suppressmsgboxes /norestart";
            Process.Start(psi);
        }

        /// <summary>
        /// One client is shared by all downloads, since HttpClient is meant to be reused.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient();

        /// <summary>
        /// Downloads a file and reports percent-complete through <paramref name="onProgress"/>.
        /// Works without a dialog reference so the download survives page navigation.
        /// </summary>
        private static async Task DownloadWithProgressAsync(
            string url, string dest, Action<int>? onProgress)
        {
            // ResponseHeadersRead lets the body be read as a stream instead of buffered whole,
            // which makes chunk-by-chunk progress possible.
            using var response = await _http.GetAsync(url,
                HttpCompletionOption.ResponseHeadersRead);

            response.EnsureSuccessStatusCode();

            // Without a Content-Length header the total is -1, so no percentages are sent until
            // the final 100.
            long total     = response.Content.Headers.ContentLength ?? -1L;
            using var stream = await response.Content.ReadAsStreamAsync();
            using var file   = File.Create(dest);

            var    buf          = new byte[81920];
            long   read         = 0;
            int    chunk;
            int    lastReported = -1;

            while ((chunk = await stream.ReadAsync(buf)) > 0)
            {
                await file.WriteAsync(buf.AsMemory(0, chunk));
                read += chunk;

                if (total > 0)
                {
                    // Reported only when the whole percent changes: 1,000,000 of 4,000,000 bytes
                    // gives 25 once, however many chunks fall within that percent.
                    int percent = (int)(read * 100L / total);
                    if (percent != lastReported)
                    {
                        lastReported = percent;
                        onProgress?.Invoke(percent);
                    }
                }
            }

            // Sent even if the last chunk already reported 100, so listeners always see
            // completion, including when the total was unknown.
            onProgress?.Invoke(100);
        }
    }
}
