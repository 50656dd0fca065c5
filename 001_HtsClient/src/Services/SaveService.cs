/*
 * Persists a SaveData object as indented JSON in settings.json in the application's base
 * directory, reads it back and deletes it; file and JSON errors inside each try go to debug output
 * and are swallowed, so callers see only a null load or a silent no-op.
 */
using HtsClient.Models.Save;
using Newtonsoft.Json;

namespace HtsClient.Services
{
    public class SaveService
    {
        private static readonly string _saveDir  = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Static, so every instance reads and writes this one fixed path.
        /// </summary>
        private static readonly string _savePath = Path.Combine(_saveDir, "settings.json");
        private static readonly JsonSerializerSettings _jsonSettings = new()
        {
            Formatting              = Formatting.Indented,
            NullValueHandling       = NullValueHandling.Ignore,
            DefaultValueHandling    = DefaultValueHandling.Include,
        };

        public void Save(SaveData data)
        {
            try { File.WriteAllText(_savePath, JsonConvert.SerializeObject(data, _jsonSettings)); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[SaveService.Save] {ex.GetType().Name}: {ex.Message}"); }
        }

        public SaveData? Load()
        {
            // Null means either no file or, via the catch below, unreadable or malformed content;
            // callers cannot tell these apart.
            if (!File.Exists(_savePath)) return null;
            try { return JsonConvert.DeserializeObject<SaveData>(File.ReadAllText(_savePath), _jsonSettings); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[SaveService.Load] {ex.GetType().Name}: {ex.Message}"); return null; }
        }

        public void DeleteSaveFile()
        {
            try { if (File.Exists(_savePath)) File.Delete(_savePath); }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[SaveService.DeleteSaveFile] {ex.GetType().Name}: {ex.Message}"); }
        }
    }
}
