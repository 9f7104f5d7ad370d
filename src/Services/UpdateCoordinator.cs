/*
 * Holds the update workflow's state in one process-wide instance, so any view can show progress
 * and react to StateChanged. Each Set method overwrites the fields it owns and then raises
 * StateChanged synchronously on the caller's thread. SetChecking clears the previous result and
 * error, while the download, install, fail and reset steps keep the current UpdateResult.
 */
using System;
using AudioVideoEditor.Models;

namespace AudioVideoEditor.Services;

internal sealed class UpdateCoordinator
{
    /// <summary>
    /// ExecutionAndPublication makes the constructor run only once, even when several threads read
    /// Instance at the same moment.
    /// </summary>
    private static readonly Lazy<UpdateCoordinator> _instance = new Lazy<UpdateCoordinator>(
        () => new UpdateCoordinator(),
        System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

    public static UpdateCoordinator Instance => _instance.Value;

    private UpdateCoordinator() { }

    public event EventHandler? StateChanged;

    private UpdateWorkflowState _state = UpdateWorkflowState.Idle;
    public UpdateWorkflowState State => _state;

    private int _progressPercent;
    public int ProgressPercent => _progressPercent;

    private string _statusText = string.Empty;
    public string StatusText => _statusText;

    private UpdateResult? _currentResult;
    public UpdateResult? CurrentResult => _currentResult;

    private string? _errorMessage;
    public string? ErrorMessage => _errorMessage;

    public bool IsBusy => _state is UpdateWorkflowState.Checking
                               or UpdateWorkflowState.Downloading
                               or UpdateWorkflowState.Installing;

    private void Notify() => StateChanged?.Invoke(this, EventArgs.Empty);

    public void SetChecking()
    {
        _state = UpdateWorkflowState.Checking;
        _progressPercent = 0;
        _statusText = "Checking for updates…";
        _currentResult = null;
        _errorMessage = null;
        Notify();
    }

    public void SetUpdateAvailable(UpdateResult result)
    {
        _state = UpdateWorkflowState.UpdateAvailable;
        _progressPercent = 0;
        _statusText = string.Empty;
        _currentResult = result;
        _errorMessage = null;
        Notify();
    }

    public void SetDownloading(int percent, string? statusText = null)
    {
        _state = UpdateWorkflowState.Downloading;
        _progressPercent = percent;
        // Without status text, SetDownloading(42) shows "Downloading… 42%"; the percent is stored
        // as given, with no clamping.
        _statusText = statusText ?? $"Downloading… {percent}%";
        Notify();
    }

    public void SetInstalling()
    {
        _state = UpdateWorkflowState.Installing;
        // Progress is set to 100 while installing, whatever the last download percent was.
        _progressPercent = 100;
        _statusText = "Installing update…";
        Notify();
    }

    public void SetFailed(string errorMessage)
    {
        _state = UpdateWorkflowState.Failed;
        _progressPercent = 0;
        _statusText = string.Empty;
        _errorMessage = errorMessage;
        Notify();
    }

    public void Reset()
    {
        _state = UpdateWorkflowState.Idle;
        _progressPercent = 0;
        _statusText = string.Empty;
        // Reset leaves CurrentResult in place; only SetChecking or SetUpdateAvailable replaces it.
        _errorMessage = null;
        Notify();
    }
}
