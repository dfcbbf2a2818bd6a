using BranoLin.Services;
using Xunit;

namespace BranoLin.Tests;

/// <summary>
/// Through CloudApiService against the cloud stand-in, with the printers of its printers.csv.
/// </summary>
public class CloudApiServiceTests : IAsyncLifetime
{
    private const string Sn = "FT1000002";
    private const string Crc = "51C7";
    private readonly CloudHost _cloud = new();
    private readonly DatabaseService _db = new();
    private readonly AppLogService _log = new();
    private CloudApiService _api = null!;

    public Task InitializeAsync()
    {
        _api = new CloudApiService(_db, _log);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync() => await _cloud.DisposeAsync();

    [Fact]
    public async Task TokenIsStoredAndReusedByANewService()
    {
        Assert.Equal(0, await _api.BindDeviceAsync(Sn, Crc));
        var token = _db.GetToken();
        Assert.False(string.IsNullOrEmpty(token));

        var (_, _, status) = await new CloudApiService(_db, _log).GetPrinterStatusAsync(Sn);
        Assert.Equal(101, status);
        Assert.Equal(token, _db.GetToken());
    }

    [Fact]
    public async Task WrongSignatureGetsNoTokenAndNoCall()
    {
        await using var otherSecret = new CloudHost(secret: "another secret");
        var api = new CloudApiService(_db, _log);
        Assert.False(await api.GetAccessTokenAsync());
        Assert.Equal(-100, await api.BindDeviceAsync(Sn, Crc));
        Assert.Equal("", _db.GetToken());
    }

    [Fact]
    public async Task BindNeedsTheRightCheckCode()
    {
        Assert.Equal(403, await _api.BindDeviceAsync(Sn, "0000"));
        Assert.Equal(404, await _api.BindDeviceAsync("FT9999999", Crc));
        Assert.Equal(0, await _api.BindDeviceAsync(Sn, Crc));
    }

    [Fact]
    public async Task StatusOfABoundPrinterUntilItIsUnbound()
    {
        await _api.BindDeviceAsync(Sn, Crc);
        Assert.Equal(("FT-800", "online", 101), await _api.GetPrinterStatusAsync(Sn));

        Assert.Equal(0, await _api.UnbindDeviceAsync(Sn));
        Assert.Equal(("", "", -1), await _api.GetPrinterStatusAsync(Sn));
    }

    [Fact]
    public async Task UploadsAreQueuedAndClearEmptiesTheQueue()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "^XA^FDhello^FS^XZ");
        Assert.Equal(404, await _api.UploadPrintDataAsync(file, Sn, 41));
        await _api.BindDeviceAsync(Sn, Crc);

        Assert.Equal(0, await _api.UploadPrintDataAsync(file, Sn, 42));
        Assert.Equal(0, await _api.UploadPrintDataAsync(file, Sn, 42));
        var queued = _cloud.Queue(Sn);
        Assert.Equal(2, queued.Length);
        Assert.All(queued, f => Assert.Equal("^XA^FDhello^FS^XZ", File.ReadAllText(f)));

        Assert.Equal(0, await _api.ClearCloudTasksAsync(Sn));
        Assert.Empty(_cloud.Queue(Sn));
    }

    [Fact]
    public async Task ExpiredTokenFailsOneCallAndIsRenewed()
    {
        await using var shortLived = new CloudHost(tokenSeconds: 1);
        var api = new CloudApiService(_db, _log);
        Assert.Equal(0, await api.BindDeviceAsync(Sn, Crc));
        var token = _db.GetToken();

        await Task.Delay(1500);
        Assert.Equal(-401, await api.BindDeviceAsync(Sn, Crc));
        Assert.NotEqual(token, _db.GetToken());
        Assert.Equal(0, await api.BindDeviceAsync(Sn, Crc));

        await Task.Delay(1500);
        Assert.Equal(401, await api.ClearCloudTasksAsync(Sn));
        Assert.Equal(0, await api.ClearCloudTasksAsync(Sn));
    }
}
