/*
 * Holds one notice as read from JSON, mapping each snake_case key to a property; the three time
 * fields stay raw strings, left unparsed.
 */
using Newtonsoft.Json;

namespace HtsClient.Services
{
    public class NoticeData
    {
        [JsonProperty("notice_sn")]    public string  NoticeSn    { get; set; } = "";
        /// <summary>
        /// Absent keys leave these non-null defaults, so strings and the code array can be read
        /// without null checks.
        /// </summary>
        [JsonProperty("system_codes")] public string[] SystemCodes { get; set; } = [];
        [JsonProperty("title")]        public string  Title       { get; set; } = "";
        [JsonProperty("content")]      public string  Content     { get; set; } = "";
        [JsonProperty("emergency")]    public bool    Emergency   { get; set; }
        [JsonProperty("start_dtm")]    public string? StartDtm    { get; set; }
        [JsonProperty("end_dtm")]      public string? EndDtm      { get; set; }
        [JsonProperty("crt_dtm")]      public string? CrtDtm      { get; set; }
    }
}
