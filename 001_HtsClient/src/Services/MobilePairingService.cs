using System.Net.Http;
using System.Net.Http.Json;
using HtsClient.Globals;
using RenlaTix.Shared.Protocol;

namespace HtsClient.Services
{
    /// <summary>
    /// 모바일 기기 페어링 — 릴레이 서버(ServerConfig.RelayUrl)의 HTTP API.
    /// 코드 발급, 상태 조회, 승인/거부, 페어링된 기기 목록/해제. 계좌번호가 데스크톱의 clientId이다.
    /// </summary>
    public class MobilePairingService
    {
        private static readonly HttpClient _http = new()
        {
            BaseAddress = new Uri(ServerConfig.RelayUrl),
            Timeout     = TimeSpan.FromSeconds(10)
        };

        private readonly string _accountNumber;

        public MobilePairingService(string accountNumber)
        {
            _accountNumber = accountNumber;
        }

        private string Account => Uri.EscapeDataString(_accountNumber);

        /// <summary>페어링 코드 발급 (실패 시 null)</summary>
        public async Task<PairingCodeResponse?> RequestPairingCodeAsync()
        {
            try
            {
                var res = await _http.PostAsJsonAsync("/api/pairing/code", new { accountNumber = _accountNumber });
                return res.IsSuccessStatusCode ? await res.Content.ReadFromJsonAsync<PairingCodeResponse>() : null;
            }
            catch (Exception ex) { AppLogger.Mobile($"[Pairing] 코드 발급 실패: {ex.Message}"); return null; }
        }

        /// <summary>코드 상태 조회: "Pending"(기기 접속 전), "Waiting for approval", "Invalid or expired code"</summary>
        public async Task<PairingResult?> CheckPendingStatusAsync(string code)
        {
            try
            {
                return await _http.GetFromJsonAsync<PairingResult>($"/api/pairing/status/{Uri.EscapeDataString(code)}");
            }
            catch (Exception ex) { AppLogger.Mobile($"[Pairing] 상태 조회 실패: {ex.Message}"); return null; }
        }

        /// <summary>코드로 접속한 기기를 승인 또는 거부 (실패 시 null)</summary>
        public async Task<PairingResult?> ApproveAsync(string code, bool approved, bool rememberDevice)
        {
            try
            {
                var res = await _http.PostAsJsonAsync("/api/pairing/approve", new { code, approved, rememberDevice });
                return await res.Content.ReadFromJsonAsync<PairingResult>();
            }
            catch (Exception ex) { AppLogger.Mobile($"[Pairing] 승인 처리 실패: {ex.Message}"); return null; }
        }

        /// <summary>페어링된 기기 목록. 실패하면 예외를 던져 호출부가 이전 목록을 유지하게 한다.</summary>
        public async Task<IEnumerable<PairedDevice>> GetPairedDevicesAsync()
        {
            return await _http.GetFromJsonAsync<List<PairedDevice>>($"/api/pairing/devices/{Account}") ?? [];
        }

        /// <summary>기기 페어링 해제</summary>
        public async Task<bool> RemoveDeviceAsync(string deviceId)
        {
            var res = await _http.DeleteAsync($"/api/pairing/devices/{Account}/{Uri.EscapeDataString(deviceId)}");
            return res.IsSuccessStatusCode;
        }
    }
}
