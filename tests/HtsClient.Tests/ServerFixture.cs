using HtsServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace HtsClient.Tests;

/// <summary>
/// The stand-in server, started once in-process on a free loopback port. The programs read their server
/// addresses from the environment when their services are first used, so every test that reaches a
/// server joins this collection.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public string UpdatesDir { get; } = Directory.CreateTempSubdirectory("hts-updates-").FullName;
    public string Url { get; private set; } = "";
    WebApplication? _app;

    public async Task InitializeAsync()
    {
        _app = ServerHost.Build(["--HTS_SERVER_URL=http://127.0.0.1:0", $"--HTS_UPDATES_DIR={UpdatesDir}", "--HTS_PUSH_PORT=0"]);
        await _app.StartAsync();
        Url = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Environment.SetEnvironmentVariable("HTS_SERVER_URL", Url);
        Environment.SetEnvironmentVariable("HTS_PUSH_PORT", _app.Configuration["HTS_PUSH_PORT"]);
        Environment.SetEnvironmentVariable("HTS_RELAY_URL", Url);
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
