/*
 * Registers the .vedproj extension for the current user so the shell opens such files with the
 * running executable. Register points the extension key at a ProgID, then gives that ProgID a
 * display name, an icon and an open command, all in the per-user Classes hive. It stops silently
 * if the executable path is unknown or any registry call throws.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace AudioVideoEditor.Services
{
    internal static class FileAssociationHelper
    {
        private const string Extension = ".vedproj";
        private const string ProgId = "AudioVideoEditor.Project";
        private const string FriendlyName = "Audio/Video Editor Project";
        
        public static void Register()
        {
            try
            {
                string? exePath = Process.GetCurrentProcess().MainModule?.FileName;
                
                if (string.IsNullOrEmpty(exePath))
                {
                    return;
                }

                using (var extKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Extension}", true))
                {
                    extKey.SetValue(null, ProgId);
                }

                using (var progKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}", true))
                {
                    progKey.SetValue(null, FriendlyName);
                    
                    using (var iconKey = progKey.CreateSubKey("DefaultIcon"))
                    {
                        // Icon index 0 of the executable is used, and the path is quoted so spaces
                        // cannot split it.
                        iconKey.SetValue(null, $"\"{exePath}\",0");
                    }
                    
                    using (var cmdKey = progKey.CreateSubKey(@"shell\open\command"))
                    {
                        // The executable and %1 are each quoted so that paths with spaces arrive
                        // as single arguments; the shell replaces %1 with the opened file's path.
                        cmdKey.SetValue(null, $"\"{exePath}\" \"%1\"");
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
