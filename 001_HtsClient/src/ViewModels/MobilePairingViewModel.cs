/*
 * Runs a desktop pairing screen. A command asks the service for a short-lived code, and two timers
 * then run: one shows a one-second countdown to the code's expiry, the other polls every five
 * seconds to ask whether a mobile device has entered the code. When the poll reports that a device
 * is waiting, the view can approve or reject, and either choice stops both timers, sends the
 * decision and clears the code. Expiry, whether found by the countdown or reported by the poll,
 * clears the same state. PairingCode is the shared state: an empty code stops polling, and each
 * poll checks that the code has not changed during its request.
 */
using HtsClient.Helpers;
using HtsClient.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Protocol = RenlaTix.Shared.Protocol;

namespace HtsClient.ViewModels
{
    public class MobilePairingViewModel : ObservableObject, IDisposable
    {
        private readonly MobilePairingService _pairingService;
        private readonly DispatcherTimer _countdownTimer;
        private readonly DispatcherTimer _pollTimer;
        /// <summary>
        /// Local time at which the current code stops being valid. It is compared with DateTime.Now
        /// on every countdown tick, which is why it is stored after ToLocalTime.
        /// </summary>
        private DateTime _expiresAt;
        private bool _disposed;

        private string _pairingCode = "";
        public string PairingCode { get => _pairingCode; set => SetProperty(ref _pairingCode, value); }

        private string _remainingTime = "";
        public string RemainingTime { get => _remainingTime; set => SetProperty(ref _remainingTime, value); }

        private string _statusMessage = "";
        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

        private bool _isCodeGenerated;
        public bool IsCodeGenerated { get => _isCodeGenerated; set => SetProperty(ref _isCodeGenerated, value); }

        private bool _isWaitingApproval;
        public bool IsWaitingApproval { get => _isWaitingApproval; set => SetProperty(ref _isWaitingApproval, value); }

        public ObservableCollection<PairedDeviceItem> PairedDevices { get; } = new();

        public ICommand GenerateCodeCommand { get; }
        public ICommand ApproveCommand { get; }
        public ICommand RejectCommand { get; }
        public ICommand RemoveDeviceCommand { get; }

        public MobilePairingViewModel(MobilePairingService pairingService)
        {
            _pairingService = pairingService;

            // Each command starts its async method and discards the task. Every method catches its
            // own exceptions: most report them through StatusMessage, while LoadDevicesAsync
            // ignores them.
            GenerateCodeCommand = new RelayCommand(_ => _ = GenerateCodeAsync());
            ApproveCommand = new RelayCommand(_ => _ = ApproveAsync(true));
            RejectCommand = new RelayCommand(_ => _ = ApproveAsync(false));
            // The command parameter is taken as a device id string. Any other type becomes null,
            // and RemoveDeviceAsync then returns without calling the service.
            RemoveDeviceCommand = new RelayCommand(param =>
                _ = RemoveDeviceAsync(param as string));

            // Neither timer runs until a code has been generated. StopTimers halts both together
            // on approval, rejection, expiry and Dispose.
            _countdownTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _countdownTimer.Tick += OnCountdownTick;

            _pollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            // DispatcherTimer raises Tick on the dispatcher thread, so PollStatusAsync can set
            // bound properties directly.
            _pollTimer.Tick += async (_, _) => await PollStatusAsync();

            // 초기 로드
            _ = LoadDevicesAsync();
        }

        private async Task GenerateCodeAsync()
        {
            try
            {
                StatusMessage = "코드 생성 중...";

                var response = await _pairingService.RequestPairingCodeAsync();
                // A null response counts as failure without an exception: the code state is left
                // unchanged and no timer starts.
                if (response == null)
                {
                    StatusMessage = "코드 생성 실패. 서버 연결을 확인하세요.";
                    return;
                }

                PairingCode = response.Code;
                _expiresAt = response.ExpiresAt.ToLocalTime();
                IsCodeGenerated = true;
                IsWaitingApproval = false;
                StatusMessage = "모바일 앱에서 코드를 입력하세요";

                // The timers start only after PairingCode and _expiresAt are set, so the first
                // tick already has a code and an expiry to work with.
                _countdownTimer.Start();
                _pollTimer.Start();
            }
            catch (Exception ex)
            {
                StatusMessage = $"오류: {ex.Message}";
            }
        }

        private async Task ApproveAsync(bool approved)
        {
            try
            {
                // Stopping the timers before the request means no countdown tick or poll can act
                // on the code while the decision is on its way. PairingCode is only cleared after
                // the response.
                StopTimers();
                StatusMessage = approved ? "승인 처리 중..." : "거부 처리 중...";

                var result = await _pairingService.ApproveAsync(PairingCode, approved, true);
                // A null result fails the null-conditional test, so for an approval it is reported
                // as an unknown error.
                if (approved && result?.Success == true)
                {
                    StatusMessage = "페어링이 완료되었습니다!";
                    IsWaitingApproval = false;
                    IsCodeGenerated = false;
                    PairingCode = "";

                    // 페어링 완료 후 목록 새로고침
                    await LoadDevicesAsync();
                }
                else
                {
                    // A reject always takes this branch, so "거부 완료" is shown whatever the
                    // rejection result was.
                    StatusMessage = approved
                        ? $"승인 실패: {result?.Message ?? "알 수 없는 오류"}"
                        : "거부 완료";
                    IsWaitingApproval = false;
                    IsCodeGenerated = false;
                    PairingCode = "";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"오류: {ex.Message}";
            }
        }

        private async Task RemoveDeviceAsync(string? deviceId)
        {
            // A null or empty id returns before any service call.
            if (string.IsNullOrEmpty(deviceId)) return;

            try
            {
                var success = await _pairingService.RemoveDeviceAsync(deviceId);
                // The local list changes only after the service confirms removal. A false result
                // leaves both the list and StatusMessage as they were.
                if (success)
                {
                    var item = PairedDevices.FirstOrDefault(d => d.DeviceId == deviceId);
                    if (item != null) PairedDevices.Remove(item);
                }
            }
            catch (Exception ex)
            {
                StatusMessage = $"기기 해제 실패: {ex.Message}";
            }
        }

        private async Task LoadDevicesAsync()
        {
            try
            {
                var devices = await _pairingService.GetPairedDevicesAsync();
                // The list is cleared only after the fetch returns, so a failed fetch keeps the
                // previous rows.
                PairedDevices.Clear();
                foreach (var d in devices)
                {
                    PairedDevices.Add(new PairedDeviceItem
                    {
                        DeviceId = d.DeviceId,
                        DeviceName = d.DeviceName,
                        PairedAt = d.PairedAt.ToLocalTime()
                    });
                }
            }
            catch
            {
                // 초기 로드 실패 무시
            }
        }

        private void OnCountdownTick(object sender, EventArgs e)
        {
            var remaining = _expiresAt - DateTime.Now;
            if (remaining <= TimeSpan.Zero)
            {
                StopTimers();
                RemainingTime = "0:00";
                StatusMessage = "코드가 만료되었습니다. 새 코드를 생성하세요.";
                IsCodeGenerated = false;
                IsWaitingApproval = false;
                PairingCode = "";
                return;
            }

            // Example: with 83 seconds left, TotalMinutes is about 1.38, which is cast to 1, and
            // Seconds is 23, giving "1:23".
            RemainingTime = $"{(int)remaining.TotalMinutes}:{remaining.Seconds:D2}";
        }

        private async Task PollStatusAsync()
        {
            // The code is copied before the await so the reply can be matched against whatever
            // code is current once the request finishes.
            var code = PairingCode;
            if (string.IsNullOrEmpty(code)) return;

            try
            {
                var result = await _pairingService.CheckPendingStatusAsync(code);
                // 응답 전에 승인/거부/새 코드로 바뀌었으면 지난 코드의 결과는 버린다
                if (result == null || code != PairingCode) return;

                // A successful check changes nothing here. Only the three Message values below
                // affect state; any other message is ignored.
                if (result.Success) return;

                if (result.Message == "Waiting for approval")
                {
                    // The guard keeps the approval prompt from being rewritten on every
                    // five-second poll while the device waits.
                    if (!IsWaitingApproval)
                    {
                        IsWaitingApproval = true;
                        StatusMessage = "모바일 기기가 연결을 요청했습니다. 승인하시겠습니까?";
                    }
                }
                else if (result.Message == "Pending")
                {
                    // 아직 모바일 기기 접속 전 - 계속 대기
                }
                else if (result.Message == "Invalid or expired code")
                {
                    // Resets to the same state as an expiry found by the countdown, so the view
                    // can offer a new code.
                    StopTimers();
                    StatusMessage = "코드가 만료되었습니다. 새 코드를 생성하세요.";
                    IsCodeGenerated = false;
                    IsWaitingApproval = false;
                    PairingCode = "";
                }
            }
            catch
            {
                // 폴링 실패는 무시 - 다음 폴링에서 재시도
            }
        }

        private void StopTimers()
        {
            _countdownTimer.Stop();
            _pollTimer.Stop();
        }

        public void Dispose()
        {
            // A second Dispose call returns early. Dispose only stops the timers.
            if (_disposed) return;
            _disposed = true;
            StopTimers();
        }
    }

    /// <summary>
    /// One row in the paired-device list. PairedAt holds local time, as converted in
    /// LoadDevicesAsync.
    /// </summary>
    public class PairedDeviceItem
    {
        public string DeviceId { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public DateTime PairedAt { get; set; }
    }
}
