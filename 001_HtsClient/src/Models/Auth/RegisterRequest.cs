/*
 * Request body for sign-up, mapped onto snake_case JSON keys by JsonProperty attributes.
 */
using Newtonsoft.Json;

namespace HtsClient.Models.Auth
{
    /// <summary>GT 서버 회원가입 요청 (Password는 GTSessionService.HashPassword로 변환한 값)</summary>
    public class RegisterRequest
    {
        /// <summary>
        /// The plain string fields start as empty strings, so an unset one is written as an empty
        /// value rather than null.
        /// </summary>
        [JsonProperty("system_code")]              public string  SystemCode             { get; set; } = "";
        [JsonProperty("user_id")]                  public string  UserId                 { get; set; } = "";
        [JsonProperty("password")]                 public string  Password               { get; set; } = "";
        [JsonProperty("name")]                     public string  Name                   { get; set; } = "";
        [JsonProperty("email")]                    public string  Email                  { get; set; } = "";
        [JsonProperty("phone")]                    public string  Phone                  { get; set; } = "";
        [JsonProperty("birthday")]                 public string  Birthday               { get; set; } = "";
        [JsonProperty("gender")]                   public string  Gender                 { get; set; } = "";
        /// <summary>
        /// Booleans default to false, so foreigner, admin, terms and marketing consent are all
        /// false unless set.
        /// </summary>
        [JsonProperty("foreigner")]                public bool    Foreigner              { get; set; }
        [JsonProperty("memo")]                     public string  Memo                   { get; set; } = "";
        [JsonProperty("admin")]                    public bool    Admin                  { get; set; }
        [JsonProperty("allow_terms")]              public bool    AllowTerms             { get; set; }
        [JsonProperty("allow_marketing")]          public bool    AllowMarketing         { get; set; }
        /// <summary>
        /// The verification fields are nullable and stay null unless set; whether nulls appear in
        /// the output depends on the serializer settings in use.
        /// </summary>
        [JsonProperty("identity_verification_id")] public string? IdentityVerificationId { get; set; }
        [JsonProperty("imp_uid")]                  public string? ImpUid                 { get; set; }
        [JsonProperty("carrier")]                  public string? Carrier                { get; set; }
        /// <summary>
        /// VerifiedAt is a string here, while CertResult carries its certification time as Unix
        /// seconds in a long.
        /// </summary>
        [JsonProperty("verified_at")]              public string? VerifiedAt             { get; set; }
        [JsonProperty("ci")]                       public string? Ci                     { get; set; }
        [JsonProperty("di")]                       public string? Di                     { get; set; }
    }
}
