using BranoLin.Services;
using CloudServer;
using Microsoft.AspNetCore.Builder;

namespace BranoLin.Tests;

/// <summary>
/// Starts the cloud stand-in on a free loopback port, with its own queue folder, and points every
/// CloudApiService created afterwards at it.
/// </summary>
public sealed class CloudHost : IAsyncDisposable
{
    private readonly WebApplication _app;

    public string DataDir { get; } = Directory.CreateTempSubdirectory("cloud").FullName;

    public CloudHost(int tokenSeconds = 7200, string secret = "YOUR_API_SECRET")
    {
        _app = CloudStandIn.Create(["--urls", "http://127.0.0.1:0", "--data", DataDir, "--tokenSeconds", $"{tokenSeconds}", "--secret", secret]);
        _app.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("BRANOLIN_API_URL", _app.Urls.First());
        Environment.SetEnvironmentVariable("BRANOLIN_FILE_URL", _app.Urls.First());
        // A token stored by an earlier host is unknown to this one.
        new DatabaseService().SetToken("");
    }

    public string[] Queue(string sn) => Directory.GetFiles(Path.Combine(DataDir, sn));

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
