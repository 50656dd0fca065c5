// Stand-in for the maker's mobile relay server, HTTP side: pairing phones with a desktop (keyed by the desktop's
// account number, which is also its client id on the hub) and the stock list the desktop uploads for the phone.
// In memory; a pairing code lives 5 minutes. Also maps the hub (RelayHub) at /hubs/relay.
//   POST   /api/pairing/code                         {accountNumber} -> {code, expiresAt (UTC)}          desktop
//   POST   /api/pairing/claim                        {code, deviceId, deviceName} -> {success, message}  phone
//   GET    /api/pairing/status/{code}                -> {success: false, message: "Pending" (no phone yet) |
//                                                       "Waiting for approval" | "Invalid or expired code"},
//                                                       {success: true, message: "Approved"} once approved
//   POST   /api/pairing/approve                      {code, approved, rememberDevice} -> {success, message}
//   GET    /api/pairing/devices/{accountNumber}      -> [{deviceId, deviceName, pairedAt (UTC)}]
//   DELETE /api/pairing/devices/{accountNumber}/{deviceId} -> 200, or 404 when not paired
//   POST   /api/stocks/{clientId}                    [{code, name, market}]                             desktop
//   GET    /api/stocks/{clientId}                    -> the uploaded list                               phone
namespace HtsServer;

public static class RelayEndpoints
{
    record PairingCode(string AccountNumber, DateTime ExpiresAt)
    {
        public string? DeviceId { get; set; }
        public string? DeviceName { get; set; }
        public bool Approved { get; set; }
    }

    record Device(string DeviceId, string DeviceName, DateTime PairedAt);
    record CodeRequest(string AccountNumber);
    record ClaimRequest(string Code, string DeviceId, string DeviceName);
    record ApproveRequest(string Code, bool Approved, bool RememberDevice);
    record StockEntry(string Code, string Name, string Market);

    public static void Map(WebApplication app)
    {
        var gate = new object();
        var codes = new Dictionary<string, PairingCode>();
        var devices = new Dictionary<string, List<Device>>();
        var stocks = new Dictionary<string, List<StockEntry>>();

        PairingCode? Find(string code) =>
            codes.TryGetValue(code, out var c) && c.ExpiresAt > DateTime.UtcNow ? c : null;
        static object Result(bool success, string message) => new { success, message };
        const string Invalid = "Invalid or expired code";

        app.MapHub<RelayHub>("/hubs/relay");

        app.MapPost("/api/pairing/code", (CodeRequest req) =>
        {
            lock (gate)
            {
                foreach (var old in codes.Where(c => c.Value.ExpiresAt <= DateTime.UtcNow).ToList())
                    codes.Remove(old.Key);
                string code;
                do code = Random.Shared.Next(0, 1_000_000).ToString("D6"); while (codes.ContainsKey(code));
                var entry = new PairingCode(req.AccountNumber, DateTime.UtcNow.AddMinutes(5));
                codes[code] = entry;
                return Results.Json(new { code, expiresAt = entry.ExpiresAt });
            }
        });

        app.MapPost("/api/pairing/claim", (ClaimRequest req) =>
        {
            lock (gate)
            {
                var c = Find(req.Code);
                if (c is null) return Results.Json(Result(false, Invalid));
                if (c.DeviceId is not null) return Results.Json(Result(false, "Code already used"));
                (c.DeviceId, c.DeviceName) = (req.DeviceId, req.DeviceName);
                return Results.Json(Result(true, "Waiting for approval"));
            }
        });

        app.MapGet("/api/pairing/status/{code}", (string code) =>
        {
            lock (gate)
            {
                var c = Find(code);
                return Results.Json(c is null ? Result(false, Invalid)
                    : c.Approved ? Result(true, "Approved")
                    : c.DeviceId is null ? Result(false, "Pending")
                    : Result(false, "Waiting for approval"));
            }
        });

        app.MapPost("/api/pairing/approve", (ApproveRequest req) =>
        {
            lock (gate)
            {
                var c = Find(req.Code);
                if (c is null) return Results.Json(Result(false, Invalid));
                if (c.DeviceId is null || c.Approved) return Results.Json(Result(false, "No device waiting for approval"));
                if (!req.Approved)
                {
                    codes.Remove(req.Code);
                    return Results.Json(Result(true, "Rejected"));
                }
                c.Approved = true;
                if (!devices.TryGetValue(c.AccountNumber, out var list)) devices[c.AccountNumber] = list = [];
                list.RemoveAll(d => d.DeviceId == c.DeviceId);
                list.Add(new Device(c.DeviceId, c.DeviceName ?? "", DateTime.UtcNow));
                return Results.Json(Result(true, "Approved"));
            }
        });

        app.MapGet("/api/pairing/devices/{accountNumber}", (string accountNumber) =>
        {
            lock (gate)
                return Results.Json(devices.TryGetValue(accountNumber, out var list) ? list.ToList() : []);
        });

        app.MapDelete("/api/pairing/devices/{accountNumber}/{deviceId}", (string accountNumber, string deviceId) =>
        {
            lock (gate)
                return devices.TryGetValue(accountNumber, out var list) && list.RemoveAll(d => d.DeviceId == deviceId) > 0
                    ? Results.Ok() : Results.NotFound();
        });

        app.MapPost("/api/stocks/{clientId}", (string clientId, List<StockEntry> list) =>
        {
            lock (gate) stocks[clientId] = list;
            return Results.Ok();
        });

        app.MapGet("/api/stocks/{clientId}", (string clientId) =>
        {
            lock (gate)
                return stocks.TryGetValue(clientId, out var list) ? Results.Json(list) : Results.NotFound();
        });
    }
}
