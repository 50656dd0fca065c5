/*
 * Keeps one SaveData instance for the whole app and reads or writes it through a single
 * SaveService.
 */
using HtsClient.Models.Save;
using HtsClient.Services;

namespace HtsClient.Globals
{
    /// <summary>저장 설정(settings.json)을 SaveService로 읽고 쓴다.</summary>
    public static class SaveContext
    {
        private static readonly SaveService _service = new();

        public static SaveData Data { get; private set; } = new();

        /// <summary>
        /// Replaces Data with a new object and falls back to defaults when nothing is read, so
        /// references to the old Data object go stale.
        /// </summary>
        public static void Load() => Data = _service.Load() ?? new SaveData();

        public static void Save() => _service.Save(Data);
    }
}
