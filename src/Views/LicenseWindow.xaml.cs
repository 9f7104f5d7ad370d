/*
 * Shows this machine's identifier, lets the user pick a license file, and activates it through
 * Services.LicenseHelpers. The import handler reads the chosen file, shows any type and expiry
 * found in it, and validates it; only content that passes is kept in _importedContent. Activation
 * needs that prior import, validates the kept content again, saves it, then sets Activated and
 * closes. A caller can read Activated after the window closes to learn whether activation
 * succeeded.
 */
using System;
using System.IO;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;
using WinRT.Interop;

namespace AudioVideoEditor.Views;

internal sealed partial class LicenseWindow : Window
{
    public bool Activated { get; private set; }
    /// <summary>
    /// Text of the last import that passed validation; set to null when a later import fails
    /// validation, and left unchanged when the pick is cancelled or reading throws.
    /// </summary>
    private string? _importedContent;

    public LicenseWindow()
    {
        InitializeComponent();
        ConfigureWindow();

        MachineIdBox.Text = Services.LicenseHelpers.GetMachineId();
        // The status reflects any activation saved earlier; Type and Expires show "-" until a file
        // is imported.
        StatusText.Text = Services.LicenseHelpers.IsActivated() ? "Activated" : "Trial Mode";
        TypeText.Text = "-";
        ExpiresText.Text = "-";
        ErrorText.Text = string.Empty;
    }

    private void ConfigureWindow()
    {
        try
        {
            // Centred in the work area, from its origin, as on a monitor whose work area does not
            // start at 0.
            ExtendsContentIntoTitleBar = true;
            AppWindow.Resize(new SizeInt32(640, 420));
            // The Nearest fallback still yields a work area when the window is not on any one
            // display.
            var displayArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest);
            var x = displayArea.WorkArea.X + (displayArea.WorkArea.Width - 640) / 2;
            var y = displayArea.WorkArea.Y + (displayArea.WorkArea.Height - 420) / 2;
            AppWindow.Move(new PointInt32(x, y));
        }
        catch
        {
            // Keep default behavior if sizing APIs are unavailable.
        }
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        // Any clipboard failure is swallowed by the empty catch, so the click then does nothing
        // visible.
        try
        {
            var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
            // A null Text falls back to an empty string before it is placed on the clipboard.
            dp.SetText(MachineIdBox.Text ?? string.Empty);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);
        }
        catch
        {
        }
    }

    private async void OnImportClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            // allow .avotf, .potf or any file
            picker.FileTypeFilter.Add(".avotf");
            picker.FileTypeFilter.Add(".potf");
            picker.FileTypeFilter.Add("*");

            // A desktop app must bind the picker to this window's handle before showing it.
            var hwnd = WindowNative.GetWindowHandle(this);
            InitializeWithWindow.Initialize(picker, hwnd);

            var file = await picker.PickSingleFileAsync();
            // A cancelled pick returns null and leaves every field as it was.
            if (file is null) return;

            var content = await File.ReadAllTextAsync(file.Path);
            LicensePathBox.Text = file.Path;

            // extract human-friendly info to populate Type/Expires if present
            if (Services.LicenseHelpers.ExtractLicenseInfo(content, out var type, out var expires))
            {
                // Filled before validation, so an invalid file can still show its type and expiry;
                // when extraction fails, the earlier values stay.
                TypeText.Text = string.IsNullOrWhiteSpace(type) ? "-" : type;
                // Expiry is in Unix seconds; zero or below shows "-", otherwise local time in the
                // short general "g" format.
                ExpiresText.Text = expires <= 0 ? "-" : DateTimeOffset.FromUnixTimeSeconds(expires).ToLocalTime().ToString("g");
            }

            // validate content
            if (!Services.LicenseHelpers.ValidateLicenseContent(content, out var reason))
            {
                _importedContent = null;
                ErrorText.Text = reason ?? "Invalid license";
                StatusText.Text = "Invalid";
                return;
            }

            _importedContent = content;
            ErrorText.Text = string.Empty;
            StatusText.Text = "Imported — ready to activate";
        }
        catch (Exception ex)
        {
            // Errors from picking or reading only set the error text; status and _importedContent
            // keep their previous values.
            ErrorText.Text = ex.Message;
        }
    }

    private void OnActivateClick(object sender, RoutedEventArgs e)
    {
        // require imported content
        if (string.IsNullOrWhiteSpace(_importedContent))
        {
            ErrorText.Text = "Please import a license file first.";
            return;
        }

        var content = _importedContent;
        // Validated again before saving; on failure the reason is shown and Activated stays false.
        if (!Services.LicenseHelpers.ValidateLicenseContent(content, out var reason))
        {
            ErrorText.Text = reason ?? "Invalid license";
            return;
        }

        if (!Services.LicenseHelpers.SaveActivatedLicense(content, out var error))
        {
            ErrorText.Text = error ?? "Failed to save license";
            return;
        }

        StatusText.Text = "Activated";
        ErrorText.Text = string.Empty;
        // Set only after the save succeeds, just before closing.
        Activated = true;
        Close();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
