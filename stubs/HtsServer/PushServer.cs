// Stand-in for the maker's strategy push server (the client's "B 서버", reached by TcpPushService): a TCP
// listener on 127.0.0.1 that sends each message to every connected client as one line of UTF-8 JSON ending in '\n'.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HtsServer;

public sealed class PushServer : IDisposable
{
    readonly TcpListener _listener;
    readonly List<TcpClient> _clients = [];

    /// <summary>The port actually listened on (a free one when 0 was asked for).</summary>
    public int Port { get; }

    public PushServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    async Task AcceptLoopAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            lock (_clients) _clients.Add(client);
        }
    }

    /// <summary>Sends one JSON text to every connected client; a client whose socket fails is dropped.</summary>
    public void Send(string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json + "\n");
        lock (_clients)
        {
            foreach (var client in _clients.ToList())
            {
                try { client.GetStream().Write(bytes); }
                catch (Exception)
                {
                    client.Dispose();
                    _clients.Remove(client);
                }
            }
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_clients)
        {
            foreach (var client in _clients) client.Dispose();
            _clients.Clear();
        }
    }
}
