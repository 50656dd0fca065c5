/*
 * Maps the identity verification result JSON onto properties through Newtonsoft attributes and
 * offers a parsing factory that returns null instead of throwing.
 */
using Newtonsoft.Json;

namespace HtsClient.Models.Auth
{
    /// <summary>
    /// 본인인증(휴대폰) 결과. 인증 화면이 넘기는 JSON(snake_case 키, certified_at은 유닉스 초)을 읽는다.
    /// </summary>
    public class CertResult
    {
        [JsonProperty("name")]         public string Name       { get; set; } = "";
        [JsonProperty("birthday")]     public string Birthday   { get; set; } = "";
        [JsonProperty("phone")]        public string Phone      { get; set; } = "";
        [JsonProperty("gender")]       public string Gender     { get; set; } = "";
        [JsonProperty("foreigner")]    public bool   Foreigner  { get; set; }
        [JsonProperty("merchant_uid")] public string MerchantUid { get; set; } = "";
        [JsonProperty("imp_uid")]      public string ImpUid     { get; set; } = "";
        [JsonProperty("carrier")]      public string Carrier    { get; set; } = "";
        [JsonProperty("ci")]           public string Ci         { get; set; } = "";
        [JsonProperty("di")]           public string Di         { get; set; } = "";
        [JsonProperty("certified_at")] public long   CertifiedAt { get; set; }

        /// <summary>
        /// JsonIgnore keeps this computed value out of serialization; a CertifiedAt of 0 gives the
        /// Unix epoch.
        /// </summary>
        [JsonIgnore] public DateTimeOffset CertifiedAtUtc => DateTimeOffset.FromUnixTimeSeconds(CertifiedAt);

        /// <summary>JSON이 아니거나 비어 있으면 null. null 값인 키는 빈 문자열로 남는다.</summary>
        public static CertResult? FromJson(string json)
        {
            try
            {
                // With NullValueHandling.Ignore, a key whose value is null keeps the initializer's
                // empty string, and a missing key does the same.
                return JsonConvert.DeserializeObject<CertResult>(json,
                    new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            }
            catch (JsonException)
            {
                // Malformed JSON ends here instead of throwing; exceptions other than
                // JsonException still propagate.
                return null;
            }
        }
    }
}
