namespace RenlaTix.Shared.Protocol;

/// <summary>
/// 페어링 코드 발급 결과. ExpiresAt은 UTC.
/// </summary>
public class PairingCodeResponse
{
    public string   Code      { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
}

/// <summary>
/// 페어링 승인/상태 조회 결과. 대기 상태는 Success=false와 Message
/// ("Pending", "Waiting for approval", "Invalid or expired code")로 구분한다.
/// </summary>
public class PairingResult
{
    public bool    Success { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// 페어링된 모바일 기기. PairedAt은 UTC.
/// </summary>
public class PairedDevice
{
    public string   DeviceId   { get; set; } = "";
    public string   DeviceName { get; set; } = "";
    public DateTime PairedAt   { get; set; }
}
