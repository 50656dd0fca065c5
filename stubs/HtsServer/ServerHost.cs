// Stand-in for the maker's back-end servers: one in-memory process on 127.0.0.1 that serves what the
// client and the updater call. Settings (configuration keys, also read from the environment):
//   HTS_SERVER_URL  address to listen on (default http://127.0.0.1:8080)
//   HTS_UPDATES_DIR folder of update files: {dir}/{product}/{version}/... (default: updates beside the build output)
//   HTS_PUSH_PORT   port of the strategy push listener on 127.0.0.1 (default 9090; 0 takes a free port, written back here)
// The mobile relay (RelayEndpoints, RelayHub) is served by the same process: point HTS_RELAY_URL here.
namespace HtsServer;

public static class ServerHost
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var url = builder.Configuration["HTS_SERVER_URL"] ?? "http://127.0.0.1:8080";
        builder.WebHost.UseUrls(url);
        builder.Services.AddSignalR();

        var app = builder.Build();
        UpdateEndpoints.Map(app, app.Configuration["HTS_UPDATES_DIR"]
            ?? Path.Combine(AppContext.BaseDirectory, "updates"));
        StrategyEndpoints.Map(app, int.TryParse(app.Configuration["HTS_PUSH_PORT"], out var pushPort) ? pushPort : 9090);
        RelayEndpoints.Map(app);
        AccountEndpoints.Map(app);
        CertEndpoints.Map(app);
        return app;
    }
}
