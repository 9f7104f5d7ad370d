/*
 * Starts a self-contained, unpackaged WinUI 3 app. Main first loads the Windows App Runtime
 * through the bootstrapper and reports a failure in a native message box. Only then does it start
 * the XAML application on a thread that has a dispatcher-queue synchronization context, and it
 * shuts the bootstrapper down once Start returns or throws. The file also holds an extension that
 * runs an async delegate on a dispatcher queue, and a helper that writes a text report of license
 * and feature-flag state.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

using AudioVideoEditor.Services;

namespace AudioVideoEditor
{
	public static class DispatcherQueueExtensions
	{
		/// <summary>
		/// The returned task completes only after the delegate's own task has finished on the
		/// queue's thread, not when the work is queued; an exception from the delegate faults the
		/// returned task instead of escaping on the UI thread.
		/// </summary>
		public static Task EnqueueAsync(this DispatcherQueue dispatcher, Func<Task> function)
		{
			// The bool is only a completion signal; it is always set to true.
			var tcs = new TaskCompletionSource<bool>();
			dispatcher.TryEnqueue(
				new DispatcherQueueHandler(async () =>
				{
					try
					{
						await function();
						tcs.SetResult(true);
					}
					catch (Exception ex)
					{
						tcs.SetException(ex);
					}
				})
			);
			return tcs.Task;
		}
	}

	static class Program
	{
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

		[STAThread]
		static void Main(string[] args)
		{
			// Initialize Windows App Runtime Bootstrap FIRST
			// This is required for self-contained, unpackaged WinUI 3 apps
			uint majorMinorVersion = Microsoft.WindowsAppSDK.Release.MajorMinor; // Windows App SDK 1.6
			string versionTag = ""; // Empty string for stable release
			var minVersion = new Microsoft.Windows.ApplicationModel.DynamicDependency.PackageVersion(Microsoft.WindowsAppSDK.Runtime.Version.UInt64);

			int hr;
			// TryInitialize reports failure through its return value and the HRESULT in hr rather
			// than by throwing; OnNoMatch_ShowUI lets the runtime show its own prompt when no
			// matching runtime is found.
			bool bootstrapSuccess = Microsoft.Windows.ApplicationModel.DynamicDependency.Bootstrap.TryInitialize(
				majorMinorVersion,
				versionTag,
				minVersion,
				Microsoft.Windows.ApplicationModel.DynamicDependency.Bootstrap.InitializeOptions.OnNoMatch_ShowUI,
				out hr
			);

			// The HRESULT is printed as eight hex digits, so an hr of -1 appears as 0xFFFFFFFF.
			if (!bootstrapSuccess)
			{
				// Show error message if bootstrap fails
				MessageBox(IntPtr.Zero,
					"Failed to initialize Windows App Runtime.\n\n" +
					$"Error: 0x{hr:X8}\n\n" +
					"Please reinstall the application.",
					"AVOTF - Startup Error",
					0x00000010 // MB_ICONERROR
				);
				// Returning here, before the try block, skips the Shutdown in finally, since
				// initialization did not succeed.
				return;
			}

			try
			{
				// ComWrappers must be registered before any WinRT object is created.
				WinRT.ComWrappersSupport.InitializeComWrappers();
				// Start blocks until the application exits, and it runs the callback on the new UI
				// thread.
				Microsoft.UI.Xaml.Application.Start((p) =>
				{
					var context = new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
						Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
					// Installing the context before App is built makes awaits in App and its
					// windows resume on the UI thread.
					SynchronizationContext.SetSynchronizationContext(context);
					new App();
				});
			}
			finally
			{
				// Shutdown bootstrap on app exit (VERY important!)
				Microsoft.Windows.ApplicationModel.DynamicDependency.Bootstrap.Shutdown();
			}
		}
	}
	
	/// <summary>
	/// Helper class to verify feature loading
	/// </summary>
	public class FeatureVerificationHelper
	{
		/// <summary>
		/// The per-feature section is added only when FeatureManager is initialized. The playback
		/// speed line passes 1.0 as the default to GetNumericFeature.
		/// </summary>
		public static string GetFeatureVerificationReport()
		{
			var report = new System.Text.StringBuilder();
			report.AppendLine("=== LICENSE FEATURE VERIFICATION REPORT ===");
			report.AppendLine($"License Activated: {LicenseHelpers.IsActivated()}");
			report.AppendLine($"Feature Manager Initialized: {FeatureManager.IsInitialized}");
			report.AppendLine();
			
			if (FeatureManager.IsInitialized)
			{
				report.AppendLine("--- FEATURE STATUS ---");
				report.AppendLine($"✓ Trim Feature: {(FeatureManager.IsFeatureEnabled("trim") ? "ENABLED" : "DISABLED")}");
				report.AppendLine($"✓ Segments Feature: {(FeatureManager.IsFeatureEnabled("segments") ? "ENABLED" : "DISABLED")}");
				report.AppendLine($"✓ Screenshot Feature: {(FeatureManager.IsFeatureEnabled("screenshot") ? "ENABLED" : "DISABLED")}");
				report.AppendLine($"✓ Redaction Mode: {(FeatureManager.IsFeatureEnabled("redaction_mode") ? "ENABLED" : "DISABLED")}");
				report.AppendLine($"✓ Playback Speed: {(FeatureManager.IsFeatureEnabled("playback_speed") ? "ENABLED" : "DISABLED")} (Value: {FeatureManager.GetNumericFeature("playback_speed", 1.0)})");
				report.AppendLine($"✓ Exhibit Sticker: {(FeatureManager.IsFeatureEnabled("exhibit_sticker") ? "ENABLED" : "DISABLED")}");
				report.AppendLine();
				report.AppendLine("--- ALL FEATURES ---");
				// Lists every pair that GetAllFeatures returns, so the six flags above appear
				// again here in raw form.
				foreach (var (key, value) in FeatureManager.GetAllFeatures())
				{
					report.AppendLine($"  {key}: {value}");
				}
			}
			else
			{
				report.AppendLine("Feature Manager not initialized - No license payload loaded");
			}
			
			return report.ToString();
		}
		
		/// <summary>
		/// Debug.WriteLine is compiled only when DEBUG is defined, so the report goes nowhere in
		/// other builds.
		/// </summary>
		public static void VerifyFeatures()
		{
			var report = GetFeatureVerificationReport();
			System.Diagnostics.Debug.WriteLine(report);
		}
	}
}
