/*
 * Reads and writes ProjectSettings as indented JSON through one shared set of serializer options.
 * Those options accept comments, trailing commas and any casing of property names, and they use
 * TimeSpanJsonConverter for TimeSpan values. Saving stamps LastModifiedDate and then writes by
 * path; the StorageFile overloads either read through FileIO or forward to the path version. Load,
 * validate and import return null or false on failure instead of throwing.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Tasks;
using AudioVideoEditor.Models;
using Windows.Foundation;
using Windows.Storage;

namespace AudioVideoEditor.Services
{
    public static class ProjectManager
    {
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            Converters = { new TimeSpanJsonConverter() },
            TypeInfoResolver = new DefaultJsonTypeInfoResolver()
        };

        // Save project to file
        public static async Task<bool> SaveProjectAsync(ProjectSettings settings, string filePath)
        {
            try
            {
                // The timestamp is set on the caller's object before serializing, so it changes
                // even if the write then fails.
                settings.LastModifiedDate = DateTime.Now;
                string json = JsonSerializer.Serialize(settings, _jsonOptions);
                // The synchronous write runs on a pool thread so the caller's thread is not
                // blocked, and it overwrites any existing file.
                await Task.Run(() => System.IO.File.WriteAllText(filePath, json));
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error saving project: {ex.Message}");
                return false;
            }
        }

        // Save project to StorageFile (for UWP/WinUI)
        public static Task<bool> SaveProjectAsync(ProjectSettings settings, StorageFile file)
        {
            // Only file.Path is used; the StorageFile itself is never opened.
            return SaveProjectAsync(settings, file.Path);
        }

        // Load project from StorageFile
        public static async Task<ProjectSettings> LoadProjectAsync(StorageFile file)
        {
            try
            {
                string json = await FileIO.ReadTextAsync(file);
                // A file holding only the JSON literal null also returns null here, without an
                // exception.
                ProjectSettings settings = JsonSerializer.Deserialize<ProjectSettings>(json, _jsonOptions);
                return settings;
            }
            catch (JsonException ex)
            {
                System.Diagnostics.Debug.WriteLine($"JSON error loading project: {ex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Error loading project: {ex.Message}");
                return null;
            }
        }

        // Validate project file
        public static async Task<bool> ValidateProjectFileAsync(StorageFile file)
        {
            try
            {
                // The extension test is an exact, case-sensitive match on .vedproj, the same
                // extension FileAssociationHelper registers. A full deserialize follows, so a file
                // counts as valid only if it parses as ProjectSettings.
                if (file == null || file.FileType != ".vedproj")
                    return false;
                
                string json = await FileIO.ReadTextAsync(file);
                ProjectSettings settings = JsonSerializer.Deserialize<ProjectSettings>(json, _jsonOptions);
                
                return settings != null;
            }
            catch
            {
                return false;
            }
        }

        // Create new project
        public static ProjectSettings CreateNewProject(string projectName = "Untitled Project")
        {
            // CreatedDate and LastModifiedDate come from two separate clock reads and may differ
            // slightly.
            return new ProjectSettings
            {
                ProjectName = projectName,
                CreatedDate = DateTime.Now,
                LastModifiedDate = DateTime.Now,
                Version = "1.0"
            };
        }

        // Export project to JSON string
        public static string ExportToJson(ProjectSettings settings)
        {
            // Unlike SaveProjectAsync, this leaves LastModifiedDate unchanged and lets serializer
            // exceptions propagate.
            return JsonSerializer.Serialize(settings, _jsonOptions);
        }

        // Import project from JSON string
        public static ProjectSettings ImportFromJson(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<ProjectSettings>(json, _jsonOptions);
            }
            catch
            {
                return null;
            }
        }
    }
}
