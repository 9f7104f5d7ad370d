/*
 * Handles three user-facing flows on the main window: pasting time segments from clipboard text,
 * showing a one-at-a-time notice that preview is unavailable, and wrapping async work in a busy
 * indicator. The paste handler reports its outcome through message dialogs. The loading wrapper
 * picks a quiet path with no XamlRoot, an in-page overlay when one exists, or a button-less dialog
 * otherwise. In every path it lets the work's exception surface only after the indicator is
 * hidden.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace AudioVideoEditor;

/// <summary>
/// Component & Animation Simulator - Isolates and extracts clips from video
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Event handler, so every failure is caught here and shown as an error dialog rather than
    /// escaping. The parser's return value is the only signal used: zero means nothing was added,
    /// and the user sees the expected format, for example "00:01:10.000 - 00:01:20.000" per line.
    /// </summary>
    private async void OnPasteSegmentsClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try
        {
            var dataPackageView = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            if (dataPackageView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
            {
                string clipboardText = await dataPackageView.GetTextAsync();
                int parsedCount = ParseAndAddSegments(clipboardText);

                // The UI refresh and the modified mark happen only when at least one segment was
                // parsed, so an unparseable paste leaves the project untouched.
                if (parsedCount > 0)
                {
                    UpdateBatchSegmentsUI();
                    MarkProjectAsModified();
                    await ShowMessageDialog("Success", $"Added {parsedCount} segment(s) from clipboard.");
                }
                else
                {
                    await ShowMessageDialog("No Segments Found", "Could not parse any valid segments from clipboard.\n\nExpected format:\n00:01:10.000 - 00:01:20.000\n00:02:30.000 - 00:02:45.000");
                }
            }
            else
            {
                await ShowMessageDialog("No Text", "Clipboard does not contain text data.");
            }
        }
        catch (Exception ex)
        {
            await ShowMessageDialog("Error", "Failed to paste segments:\n" + ex.Message);
        }
    }

    private async void ShowPreviewUnavailableDialog()
    {
        // Repeated calls while a dialog is up return immediately instead of stacking dialogs. The
        // finally block clears the flag even if showing fails, so later calls are not blocked.
        if (_isDialogOpen)
            return;

        _isDialogOpen = true;
        try
        {
            var dialog = new ContentDialog
            {
                Title = "Preview",
                Content = "Preview does not work for this mode",
                CloseButtonText = "OK",
                XamlRoot = Content?.XamlRoot
            };

            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($" Error showing preview dialog: {ex.Message}");
        }
        finally
        {
            _isDialogOpen = false;
        }
    }

    /// <summary>
    /// The title is used only by the fallback dialog; the overlay shows just the message. Without a
    /// XamlRoot the work runs with no indicator at all.
    /// </summary>
    private async Task ShowLoadingModal(string title, string message, Func<Task> work)
    {
        // If we're not running inside a XamlRoot (headless tests), just run the work directly
        if (Content?.XamlRoot == null)
        {
            await work();
            return;
        }

        // Prefer an in-page overlay (lighter weight) if available
        if (LoadingOverlay != null)
        {
            // Ensure UI updates are on the DispatcherQueue
            if (!DispatcherQueue.HasThreadAccess)
                await DispatcherQueue.EnqueueAsync(() =>
                {
                    LoadingOverlay.Visibility = Visibility.Visible;
                    // Each overlay element may be absent, and any setter failure is swallowed so
                    // that showing the indicator can never prevent the work from running.
                    try { if (LoadingOverlayMessage != null) LoadingOverlayMessage.Text = message; } catch { }
                    try { if (LoadingOverlayProgressRing != null) LoadingOverlayProgressRing.IsActive = true; } catch { }
                    return Task.CompletedTask;
                });
            else
            {
                LoadingOverlay.Visibility = Visibility.Visible;
                try { if (LoadingOverlayMessage != null) LoadingOverlayMessage.Text = message; } catch { }
                try { if (LoadingOverlayProgressRing != null) LoadingOverlayProgressRing.IsActive = true; } catch { }
            }

            // The exception is held rather than thrown so the finally block can hide the overlay
            // first, marshalling to the UI thread when needed.
            Exception? caughtEx = null;
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                caughtEx = ex;
            }
            finally
            {
                if (!DispatcherQueue.HasThreadAccess)
                    await DispatcherQueue.EnqueueAsync(() =>
                    {
                        try { if (LoadingOverlayProgressRing != null) LoadingOverlayProgressRing.IsActive = false; } catch { }
                        try { LoadingOverlay.Visibility = Visibility.Collapsed; } catch { }
                        return Task.CompletedTask;
                    });
                else
                {
                    try { if (LoadingOverlayProgressRing != null) LoadingOverlayProgressRing.IsActive = false; } catch { }
                    try { LoadingOverlay.Visibility = Visibility.Collapsed; } catch { }
                }
            }

            // Rethrowing through ExceptionDispatchInfo keeps the work's original stack trace
            // instead of restarting it at this line.
            if (caughtEx != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(caughtEx).Throw();
        }
        else
        {
            // Fallback: show modal content dialog
            var progress = new ProgressRing { IsActive = true, Width = 36, Height = 36, HorizontalAlignment = HorizontalAlignment.Center };
            var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center };
            var stack = new StackPanel { Spacing = 12, Padding = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(progress);
            stack.Children.Add(text);

            // Both buttons are disabled, so the dialog is closed only by the Hide call after the
            // work ends.
            var dlg = new ContentDialog
            {
                Title = title,
                Content = stack,
                XamlRoot = Content.XamlRoot,
                IsPrimaryButtonEnabled = false,
                IsSecondaryButtonEnabled = false
            };

            // Run work while dialog is shown
            var dialogTask = dlg.ShowAsync();
            // ShowAsync was started without awaiting, so the work runs while the dialog is
            // visible. Awaiting it first would block until the dialog closed.
            Exception? caught = null;
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                caught = ex;
            }
            finally
            {
                try { dlg.Hide(); } catch { }
            }

            // ensure dialog finished
            await dialogTask;
            // The dialog task is awaited before rethrowing so the dialog has fully closed before
            // the caller sees the failure.
            if (caught != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(caught).Throw();
        }
    }
}
