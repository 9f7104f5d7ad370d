/*
 * Part of the main window. It declares Win32 layouts for interop: a point, the min/max sizing
 * block and a window-procedure delegate. It also holds the flow that edits project settings and
 * the one that shows an update result. The settings flow opens a dialog filled from
 * _currentProject and checks the trimmed name. It then applies the name and JPEG quality, marks
 * the project modified, refreshes the name display and resets the exhibit sticker from app
 * defaults. The update dialog shares the _isDialogOpen lock with other dialogs.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Text;
using Microsoft.Win32;
using WinRT.Interop;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.Storage;
using Windows.ApplicationModel;
using Windows.Media.Core;

using AudioVideoEditor.Models;
using AudioVideoEditor.Services;
using AudioVideoEditor.Views;

using FFmpeg.AutoGen;

namespace AudioVideoEditor
{
	public sealed partial class MainWindow : Window
	{
		#region Win32 interop
		private struct POINT { public int x, y; }

		/// <summary>
		/// Field order mirrors the native MINMAXINFO structure: five POINTs with ptReserved first.
		/// Reordering the fields would misread them when the struct is mapped over native memory.
		/// </summary>
		private struct MINMAXINFO
		{
			public POINT ptReserved;
			public POINT ptMaxSize;
			public POINT ptMaxPosition;
			public POINT ptMinTrackSize;
			public POINT ptMaxTrackSize;
		}

		private delegate IntPtr WinProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
		#endregion

		#region Projects
		private async Task OpenProjectSettings()
		{
			try
			{
				// Create dialog ON the main thread
				var settingsDialog = new ProjectSettingsDialog();
				// A WinUI 3 ContentDialog needs a XamlRoot before ShowAsync, or it cannot be
				// shown.
				settingsDialog.XamlRoot = this.Content.XamlRoot;
				settingsDialog.DefaultButton = ContentDialogButton.Primary;
				settingsDialog.PrimaryButtonText = "Save";
				settingsDialog.CloseButtonText = "Cancel";

				// Pre-populate with current settings
				settingsDialog.ProjectName = _currentProject.ProjectName;
				settingsDialog.JpegQuality = _currentProject.JpegQuality;

				var result = await settingsDialog.ShowAsync();

				// Cancel or dismissal leaves the project untouched.
				if (result == ContentDialogResult.Primary)
				{
					// Trim to prevent whitespace/invisible character issues
					var trimmedName = settingsDialog.ProjectName.Trim();

					// VALIDATION 1: Empty name check
					if (string.IsNullOrWhiteSpace(trimmedName))
					{
						await ShowMessageDialog("Invalid Name", "Project name cannot be empty.");
						return;
					}

					// VALIDATION 2: Invalid filename characters
					char[] invalidChars = Path.GetInvalidFileNameChars();
					// Any single invalid character anywhere in the name rejects it.
					if (trimmedName.IndexOfAny(invalidChars) >= 0)
					{
						// Only the first eight invalid characters are listed, so the hint may not
						// include the one actually used.
						string invalidList = string.Join(" ", invalidChars.Take(8));
						await ShowMessageDialog("Invalid Name", $"Project name contains invalid characters.\n\nAvoid: {invalidList}");
						return;
					}

					// Apply new settings to current project
					_currentProject.ProjectName = trimmedName;
					_currentProject.JpegQuality = settingsDialog.JpegQuality;

					// Mark project as modified so it gets saved with new settings
					MarkProjectAsModified();

					// Update display
					UpdateProjectNameDisplay();

					// Update exhibit sticker settings from new defaults
					if (_exportSettings?.ExhibitStickerSettings != null)
					{
						// Offset and size are overwritten with the app-wide defaults. This happens
						// only when both export settings and sticker settings exist.
						_exportSettings.ExhibitStickerSettings.Offset = AppSettingsStore.GetDefaultExhibitStickerOffset();
						_exportSettings.ExhibitStickerSettings.Size = AppSettingsStore.GetDefaultExhibitStickerSize();
						SyncExhibitStickerUI();
					}

					await ShowMessageDialog("Settings Saved", $"Project name updated to: {trimmedName}\n\nRemember to save your project (Ctrl+S) to persist changes.");
				}
			}
			catch (Exception ex)
			{
				await ShowMessageDialog("Error", $"Failed to show settings:\n{ex.Message}");
			}
		}
		#endregion

		#region Update

		private async Task ShowUpdateDialogAsync(UpdateResult result)
		{
			// When there is no window content, or another dialog is open, the update result is
			// dropped without notice.
			if (Content?.XamlRoot == null || _isDialogOpen)
				return;

			// Lock so no other dialog can open while this one is visible
			_isDialogOpen = true;

			try
			{
				var dialog = new UpdateDialog(result) { XamlRoot = this.Content.XamlRoot };
				await dialog.ShowAsync();
			}
			catch { }
			finally { _isDialogOpen = false; RefreshUpdateUiState(); }
		}

		#endregion
	}
}
