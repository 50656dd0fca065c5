using System.IO;
using System.Net.Sockets;
using System.Text;
using HtsClient.Globals;

namespace HtsClient.Services;

/// <summary>
/// B 서버(전략 푸시) TCP 수신.
/// ServerConfig.PushHost:PushPort에 연결해 한 줄(UTF-8, '\n')에 JSON 메시지 하나씩 읽어 MessageReceived로 넘긴다.
/// </summary>
public class TcpPushService : IDisposable
{
    /// <summary>JSON 메시지 하나를 받을 때마다 발생 (수신 스레드에서 호출)</summary>
    public event Action<string>? MessageReceived;

    private readonly CancellationTokenSource _cts = new();
    private TcpClient? _client;

    /// <summary>
    /// 연결 후 수신 루프를 백그라운드에서 돌린다. 이미 연결돼 있으면 아무것도 하지 않고,
    /// 끊긴 뒤 다시 부르면 다시 연결한다 (브로커 로그인마다 호출됨).
    /// </summary>
    public async Task ConnectAsync()
    {
        if (_client != null || _cts.IsCancellationRequested) return;
        var client = new TcpClient();
        _client = client;
        try
        {
            await client.ConnectAsync(ServerConfig.PushHost, ServerConfig.PushPort, _cts.Token);
        }
        catch (Exception ex)
        {
            AppLogger.Broadcast($"[연결 실패] {ServerConfig.PushHost}:{ServerConfig.PushPort} {ex.Message}");
            client.Dispose();
            _client = null;
            return;
        }
        _ = Task.Run(() => ReadLoopAsync(client));
    }

    private async Task ReadLoopAsync(TcpClient client)
    {
        try
        {
            using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
            while (await reader.ReadLineAsync(_cts.Token) is { } line)
            {
                if (line.Length > 0)
                    MessageReceived?.Invoke(line);
            }
        }
        catch (Exception ex)
        {
            if (!_cts.IsCancellationRequested)
                AppLogger.Broadcast($"[수신 종료] {ex.Message}");
        }
        finally
        {
            client.Dispose();
            if (_client == client) _client = null;
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _client?.Dispose();
    }
}
