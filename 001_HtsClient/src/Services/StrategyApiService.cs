/*
 * Wraps the strategy REST endpoints: admins list, create, update drafts of, publish, delete drafts
 * of and withdraw strategies, and users list published strategies and fetch per-version slots and
 * summaries. All calls share one static HttpClient and one serializer setting; request bodies are
 * anonymous objects whose property names match the server's snake_case keys. Each method catches
 * any exception, logs it to debug output and turns it into null, false or a (false, message)
 * tuple, so no call throws to its caller. StrategyData is both the response shape and the source
 * of request fields.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HtsClient.Services
{
    public static class StrategyApiService
    {
        /// <summary>
        /// Built once when the class is first used, so BaseUrl is read only then. Because every
        /// path starts with '/', it resolves against the host root and any path part of BaseUrl is
        /// dropped. Requests running past 30 seconds are cancelled and end up in each method's
        /// catch.
        /// </summary>
        private static readonly HttpClient _http = new()
        {
            BaseAddress = new Uri(HtsClient.Globals.ServerConfig.BaseUrl),
            Timeout     = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// DateTime values are moved to UTC both when sent and when read: an ExpiryAt of Local kind
        /// at 09:00 on a UTC+9 machine is sent as 00:00Z, Unspecified values are relabelled UTC
        /// without shifting, and times read back arrive as UTC kind.
        /// </summary>
        private static readonly JsonSerializerSettings _jsonSettings = new()
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        // === 관리자 전용 ===

        public static async Task<List<StrategyData>?> GetAdminStrategiesAsync()
        {
            try
            {
                string json = await _http.GetStringAsync("/strategies/admin");
                return JsonConvert.DeserializeObject<List<StrategyData>>(json, _jsonSettings);
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[GetAdminStrategiesAsync] {ex.GetType().Name}: {ex.Message}"); return null; }
        }

        public static async Task<(bool Success, string Error)> CreateStrategyAsync(StrategyData data)
        {
            try
            {
                // Only create sends id and status; version, created_at and updated_at are sent by
                // no method here. ExpiryAt is always included, so an unset value goes out as
                // DateTime.MinValue.
                var body    = new { id = data.Id, stock_code = data.StockCode, stock_name = data.StockName, market = data.Market,
                                    kind = data.Kind, bid_ask = data.BidAsk, reason = data.Reason,
                                    status = data.Status, expiry_at = data.ExpiryAt, slots_json = data.SlotsJson };
                var content = new StringContent(JsonConvert.SerializeObject(body, _jsonSettings), System.Text.Encoding.UTF8, "application/json");
                var resp    = await _http.PostAsync("/strategies", content);
                // On a non-success status the response body becomes the error text, which may be
                // empty; since the empty string also marks success, check Success rather than the
                // text.
                return resp.IsSuccessStatusCode ? (true, "") : (false, await resp.Content.ReadAsStringAsync());
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[CreateStrategyAsync] {ex.GetType().Name}: {ex.Message}"); return (false, ex.Message); }
        }

        public static async Task<(bool Success, string VersionOrError)> PublishStrategyAsync(StrategyData data, string changeSummary)
        {
            try
            {
                // Unlike the draft update, this sends ExpectedVersion as expected_version plus the
                // changeSummary argument; the id travels only in the URL.
                var body    = new { expected_version = data.ExpectedVersion, stock_code = data.StockCode, stock_name = data.StockName,
                                    market = data.Market, kind = data.Kind, bid_ask = data.BidAsk, reason = data.Reason,
                                    expiry_at = data.ExpiryAt, slots_json = data.SlotsJson, change_summary = changeSummary };
                var content = new StringContent(JsonConvert.SerializeObject(body, _jsonSettings), System.Text.Encoding.UTF8, "application/json");
                var resp    = await _http.PutAsync($"/strategies/{data.Id}/publish", content);
                if (resp.IsSuccessStatusCode)
                {
                    string respJson = await resp.Content.ReadAsStringAsync();
                    // The raw success body is returned unparsed in VersionOrError, leaving the
                    // caller to extract anything from it.
                    return (true, respJson);
                }
                string error = await resp.Content.ReadAsStringAsync();
                return (false, error);
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[PublishStrategyAsync] {ex.GetType().Name}: {ex.Message}"); return (false, ex.Message); }
        }

        public static async Task<(bool Success, string Error)> UpdateDraftAsync(StrategyData data)
        {
            try
            {
                // Same fields as create minus status, and minus id, which moves into the URL.
                var body    = new { stock_code = data.StockCode, stock_name = data.StockName, market = data.Market,
                                    kind = data.Kind, bid_ask = data.BidAsk, reason = data.Reason,
                                    expiry_at = data.ExpiryAt, slots_json = data.SlotsJson };
                var content = new StringContent(JsonConvert.SerializeObject(body, _jsonSettings), System.Text.Encoding.UTF8, "application/json");
                var resp    = await _http.PutAsync($"/strategies/{data.Id}/draft", content);
                return resp.IsSuccessStatusCode ? (true, "") : (false, await resp.Content.ReadAsStringAsync());
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[UpdateDraftAsync] {ex.GetType().Name}: {ex.Message}"); return (false, ex.Message); }
        }

        public static async Task<bool> DeleteDraftAsync(string strategyId)
        {
            try
            {
                // Only the status is kept; any error body is discarded, so failure reasons are not
                // surfaced.
                var resp = await _http.DeleteAsync($"/strategies/{strategyId}/draft");
                return resp.IsSuccessStatusCode;
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[DeleteDraftAsync] {ex.GetType().Name}: {ex.Message}"); return false; }
        }

        public static async Task<bool> WithdrawStrategyAsync(string strategyId)
        {
            try
            {
                // The id comes only from the URL; the body carries no fields.
                var content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");
                var resp    = await _http.PutAsync($"/strategies/{strategyId}/withdraw", content);
                return resp.IsSuccessStatusCode;
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[WithdrawStrategyAsync] {ex.GetType().Name}: {ex.Message}"); return false; }
        }

        // === 일반 사용자 ===

        public static async Task<List<StrategyData>?> GetPublishedStrategiesAsync()
        {
            try
            {
                string json = await _http.GetStringAsync("/strategies/published");
                // Null signals a failed request or unparsable JSON, and a literal JSON null body
                // also yields null, while an empty array yields an empty list.
                return JsonConvert.DeserializeObject<List<StrategyData>>(json, _jsonSettings);
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[GetPublishedStrategiesAsync] {ex.GetType().Name}: {ex.Message}"); return null; }
        }

        public static async Task<string?> GetVersionSlotsAsync(string strategyId, int version)
        {
            try
            {
                string json = await _http.GetStringAsync($"/strategies/{strategyId}/versions/{version}/slots");
                var o = JObject.Parse(json);
                // Returns null when the slots_json key is absent or JSON null; other keys in the
                // response are ignored.
                return o["slots_json"]?.Value<string>();
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[GetVersionSlotsAsync] {ex.GetType().Name}: {ex.Message}"); return null; }
        }

        public static async Task<string?> GetVersionSummaryAsync(string strategyId, int version)
        {
            try
            {
                // The summary body is passed through as raw text with no parsing.
                return await _http.GetStringAsync($"/strategies/{strategyId}/versions/{version}/summary");
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[GetVersionSummaryAsync] {ex.GetType().Name}: {ex.Message}"); return null; }
        }
    }

    /// <summary>
    /// Property names map to the server's snake_case keys on read. No request here sends Version,
    /// CreatedAt, UpdatedAt or ChangeSummary, so they only carry response values; absent date keys
    /// leave DateTime.MinValue.
    /// </summary>
    public class StrategyData
    {
        [JsonProperty("id")]               public string  Id              { get; set; } = "";
        [JsonProperty("stock_code")]       public string  StockCode       { get; set; } = "";
        [JsonProperty("stock_name")]       public string  StockName       { get; set; } = "";
        [JsonProperty("market")]           public string  Market          { get; set; } = "";
        [JsonProperty("kind")]             public string  Kind            { get; set; } = "";
        [JsonProperty("bid_ask")]          public string  BidAsk          { get; set; } = "";
        [JsonProperty("reason")]           public string? Reason          { get; set; }
        [JsonProperty("status")]           public string  Status          { get; set; } = "";
        [JsonProperty("version")]          public int     Version         { get; set; }
        [JsonProperty("created_at")]       public DateTime CreatedAt      { get; set; }
        [JsonProperty("expiry_at")]        public DateTime ExpiryAt       { get; set; }
        [JsonProperty("updated_at")]       public DateTime UpdatedAt      { get; set; }
        [JsonProperty("slots_json")]       public string?  SlotsJson      { get; set; }
        /// <summary>
        /// Among these requests only publish sends it, as expected_version.
        /// </summary>
        [JsonProperty("expected_version")] public int      ExpectedVersion { get; set; }
        [JsonProperty("change_summary")]   public string?  ChangeSummary  { get; set; }
    }
}
