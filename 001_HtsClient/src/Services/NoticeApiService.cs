/*
 * Fetches the notice list for a system code from ServerConfig.BaseUrl with a 10-second timeout and
 * deserializes it with Newtonsoft. HTTP, timeout and JSON errors become null.
 */
using System.Net.Http;
using Newtonsoft.Json;

namespace HtsClient.Services
{
    /// <summary>서비스 공지 조회</summary>
    public static class NoticeApiService
    {
        private static readonly HttpClient _http = new()
        {
            BaseAddress = new Uri(Globals.ServerConfig.BaseUrl),
            Timeout = TimeSpan.FromSeconds(10),
        };

        /// <summary>시스템 코드의 공지 목록. 실패하면 null.</summary>
        public static async Task<List<NoticeData>?> GetNoticesAsync(string systemCode)
        {
            try
            {
                // The system code is escaped, so a value containing '&' or '=' stays inside the
                // single query parameter.
                var json = await _http.GetStringAsync($"/notices?system_code={Uri.EscapeDataString(systemCode)}");
                return JsonConvert.DeserializeObject<List<NoticeData>>(json);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                // Exceptions of any other type are not caught and reach the caller.
                return null;
            }
        }
    }
}
