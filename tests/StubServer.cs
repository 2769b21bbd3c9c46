using DalneRen.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace DalneRen.Core.Tests;

/// <summary>A stand-in scan server started in-process on a free loopback port.</summary>
public sealed class StubServer : IDisposable
{
    private readonly WebApplication _app = ScanApiServer.Build(["--urls", "http://127.0.0.1:0"]);

    public StubServer() => _app.Start();

    public string Url => _app.Urls.First();

    /// <summary>Settings pointed at this server with a key set.</summary>
    public MetisSettings Settings(bool encrypt = true) =>
        new() { ApiBase = Url, ApiKey = "test-key", Encrypt = encrypt, Clean = true };

    public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();
}
