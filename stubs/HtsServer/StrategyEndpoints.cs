// Stand-in for the maker's strategy server: the REST API that the client's StrategyApiService calls (/strategies/...),
// keeping strategies and their published versions in memory, and announcing every publish and withdrawal to the
// connected clients through PushServer ("strategy_published" / "strategy_withdrawn", as StrategyDbService reads them).
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace HtsServer;

public static class StrategyEndpoints
{
    const string Draft = "Draft", Published = "Published", Withdrawn = "Withdrawn";

    /// <summary>A strategy row with the keys of the client's StrategyData.</summary>
    public record Strategy
    {
        [JsonPropertyName("id")]         public string Id { get; init; } = "";
        [JsonPropertyName("stock_code")] public string StockCode { get; init; } = "";
        [JsonPropertyName("stock_name")] public string StockName { get; init; } = "";
        [JsonPropertyName("market")]     public string Market { get; init; } = "";
        [JsonPropertyName("kind")]       public string Kind { get; init; } = "";
        [JsonPropertyName("bid_ask")]    public string BidAsk { get; init; } = "";
        [JsonPropertyName("reason")]     public string? Reason { get; init; }
        [JsonPropertyName("status")]     public string Status { get; init; } = "";
        [JsonPropertyName("version")]    public int Version { get; init; }
        [JsonPropertyName("created_at")] public DateTime CreatedAt { get; init; }
        [JsonPropertyName("expiry_at")]  public DateTime ExpiryAt { get; init; }
        [JsonPropertyName("updated_at")] public DateTime UpdatedAt { get; init; }
        [JsonPropertyName("slots_json")] public string? SlotsJson { get; init; }
    }

    /// <summary>Request body of create, publish and draft (each sends a part of these keys).</summary>
    public record StrategyBody : Strategy
    {
        [JsonPropertyName("expected_version")] public int ExpectedVersion { get; init; }
        [JsonPropertyName("change_summary")]   public string? ChangeSummary { get; init; }
    }

    record PublishedVersion(string? SlotsJson, string? ChangeSummary);

    public static void Map(WebApplication app, int pushPort)
    {
        var push = new PushServer(pushPort);
        // The port in use (a free one when 0 was asked for) is written back, so the host can tell it to the client.
        app.Configuration["HTS_PUSH_PORT"] = push.Port.ToString();
        app.Lifetime.ApplicationStopping.Register(push.Dispose);

        var gate       = new object();
        var strategies = new Dictionary<string, Strategy>();
        var versions   = new Dictionary<(string Id, int Version), PublishedVersion>();

        // The fields the admin edits, as create, draft and publish send them.
        static Strategy Edit(Strategy s, StrategyBody b) => s with
        {
            StockCode = b.StockCode, StockName = b.StockName, Market = b.Market, Kind = b.Kind, BidAsk = b.BidAsk,
            Reason = b.Reason, ExpiryAt = b.ExpiryAt, SlotsJson = b.SlotsJson, UpdatedAt = DateTime.UtcNow,
        };
        static IResult Error(int status, string message) => Results.Text(message, statusCode: status);
        static IResult NotFound(string id) => Error(404, $"전략이 없습니다: {id}");

        app.MapGet("/strategies/admin", () =>
        {
            lock (gate)
                return Results.Json(strategies.Values.Where(s => s.Status != Withdrawn)
                    .OrderByDescending(s => s.CreatedAt).ToList());
        });

        app.MapGet("/strategies/published", () =>
        {
            lock (gate)
                return Results.Json(strategies.Values.Where(s => s.Status == Published)
                    .OrderBy(s => s.UpdatedAt).ToList());
        });

        app.MapPost("/strategies", (StrategyBody body) =>
        {
            lock (gate)
            {
                if (string.IsNullOrEmpty(body.Id)) return Error(400, "전략 id가 없습니다");
                if (strategies.ContainsKey(body.Id)) return Error(409, $"이미 있는 전략입니다: {body.Id}");
                var row = Edit(new Strategy { Id = body.Id, CreatedAt = DateTime.UtcNow }, body)
                    with { Status = string.IsNullOrEmpty(body.Status) ? Draft : body.Status, Version = 0 };
                strategies[row.Id] = row;
                return Results.Json(row, statusCode: 201);
            }
        });

        app.MapPut("/strategies/{id}/draft", (string id, StrategyBody body) =>
        {
            lock (gate)
            {
                if (!strategies.TryGetValue(id, out var s)) return NotFound(id);
                if (s.Status != Draft) return Error(409, $"초안이 아닌 전략은 임시저장할 수 없습니다: {id}");
                return Results.Json(strategies[id] = Edit(s, body));
            }
        });

        app.MapDelete("/strategies/{id}/draft", (string id) =>
        {
            lock (gate)
            {
                if (!strategies.TryGetValue(id, out var s)) return NotFound(id);
                if (s.Status != Draft) return Error(409, $"초안이 아닌 전략은 삭제할 수 없습니다: {id}");
                strategies.Remove(id);
                return Results.NoContent();
            }
        });

        app.MapPut("/strategies/{id}/publish", (string id, StrategyBody body) =>
        {
            lock (gate)
            {
                if (!strategies.TryGetValue(id, out var s)) return NotFound(id);
                if (body.ExpectedVersion != s.Version)
                    return Error(409, $"버전 충돌: 서버 버전 {s.Version}, 편집 기준 버전 {body.ExpectedVersion}");
                var row = Edit(s, body) with { Status = Published, Version = s.Version + 1 };
                strategies[id] = row;
                versions[(id, row.Version)] = new PublishedVersion(row.SlotsJson, body.ChangeSummary);

                var data = JsonSerializer.SerializeToNode(row)!.AsObject();
                data["change_summary"] = body.ChangeSummary;
                push.Send(new JsonObject { ["type"] = "strategy_published", ["data"] = data }.ToJsonString());
                return Results.Json(row);
            }
        });

        app.MapPut("/strategies/{id}/withdraw", (string id) =>
        {
            lock (gate)
            {
                if (!strategies.TryGetValue(id, out var s)) return NotFound(id);
                if (s.Status != Published) return Error(409, $"송출 중인 전략이 아닙니다: {id}");
                var row = s with { Status = Withdrawn, UpdatedAt = DateTime.UtcNow };
                strategies[id] = row;
                push.Send(new JsonObject { ["type"] = "strategy_withdrawn", ["data"] = new JsonObject { ["id"] = id } }.ToJsonString());
                return Results.Json(row);
            }
        });

        app.MapGet("/strategies/{id}/versions/{version:int}/slots", (string id, int version) =>
        {
            lock (gate)
                return versions.TryGetValue((id, version), out var v)
                    ? Results.Json(new { id, version, slots_json = v.SlotsJson })
                    : Error(404, $"발행된 버전이 없습니다: {id} v{version}");
        });

        app.MapGet("/strategies/{id}/versions/{version:int}/summary", (string id, int version) =>
        {
            lock (gate)
                return versions.TryGetValue((id, version), out var v)
                    ? Results.Text(v.ChangeSummary ?? "")
                    : Error(404, $"발행된 버전이 없습니다: {id} v{version}");
        });
    }
}
