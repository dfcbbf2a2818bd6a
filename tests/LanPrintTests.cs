using System.Net.Sockets;
using BranoLin.Helpers;
using BranoLin.Models;
using BranoLin.Services;
using LanPrinter;
using Xunit;

namespace BranoLin.Tests;

/// <summary>
/// The listeners, discovery, router and both print routes joined as MainViewModel joins them,
/// against LAN printer stand-ins and the cloud stand-in; run only inside test.sh's network namespace.
/// </summary>
public class LanPrintTests : IAsyncLifetime
{
    private readonly CloudHost _cloud = new();
    private readonly AppLogService _log = new();
    private readonly TcpServerManager _listeners;
    private readonly UdpDiscoveryService _discovery;
    private readonly CloudApiService _api;
    private readonly List<DeviceInfo> _devices = [];
    private readonly List<LanPrinterStandIn> _lanPrinters = [];
    private readonly SemaphoreSlim _routed = new(0);
    private bool _multiPrint;

    public LanPrintTests()
    {
        _listeners = new TcpServerManager(_log);
        _discovery = new UdpDiscoveryService(_log);
        _api = new CloudApiService(new DatabaseService(), _log);
        var router = new PrintJobRouter(_api, new LocalTcpPrintService(_log), _discovery, _log);
        _listeners.PrintDataReceived += async (file, port) =>
        {
            await router.RouteAsync(file, port, _devices, _multiPrint);
            FileHelper.SafeDelete(file);
            _routed.Release();
        };
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        _listeners.Dispose();
        _discovery.Dispose();
        _lanPrinters.ForEach(p => p.Dispose());
        await _cloud.DisposeAsync();
    }

    private LanPrinterStandIn AddLanPrinter(string sn, string ip)
    {
        var printer = new LanPrinterStandIn(sn, ip, Directory.CreateTempSubdirectory("lan").FullName);
        _lanPrinters.Add(printer);
        return printer;
    }

    private async Task AddDeviceAsync(string sn, string crc, int port)
    {
        Assert.Equal(0, await _api.BindDeviceAsync(sn, crc));
        _devices.Add(new DeviceInfo { Sn = sn, TcpPort = port });
        _listeners.StartPort(port);
    }

    private async Task DiscoverAsync(int count)
    {
        _discovery.Start();
        await WaitUntilAsync(() => _discovery.LocalDevices.Count >= count);
        Assert.Equal(count, _discovery.LocalDevices.Count);
    }

    private static async Task PrintAsync(int port, byte[] job)
    {
        using var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", port);
        await client.GetStream().WriteAsync(job);
    }

    private async Task RoutedAsync(int jobs = 1)
    {
        for (var i = 0; i < jobs; i++) Assert.True(await _routed.WaitAsync(TimeSpan.FromSeconds(20)));
    }

    private static async Task WaitUntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 50 && !done(); i++) await Task.Delay(100);
    }

    /// <summary>
    /// The stand-in saves a job once the sender has closed, which may come after routing ends.
    /// </summary>
    private static async Task<byte[][]> JobsAsync(LanPrinterStandIn printer, int expected = 1)
    {
        await WaitUntilAsync(() => Directory.GetFiles(printer.JobDir, "*.prn").Length >= expected);
        return Directory.GetFiles(printer.JobDir, "*.prn").Select(File.ReadAllBytes).ToArray();
    }

    private static byte[] Job(int size) => Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray();

    [Fact]
    public async Task DiscoveryFindsTheLanPrinter()
    {
        AddLanPrinter("FT1000001", "127.0.0.2");
        await DiscoverAsync(1);
        var found = _discovery.LocalDevices.Single();
        Assert.Equal(("FT1000001", "127.0.0.2"), (found.Sn, found.DeviceIp));
    }

    [Fact]
    public async Task JobReachesTheLanPrinterWhole()
    {
        var printer = AddLanPrinter("FT1000001", "127.0.0.2");
        await AddDeviceAsync("FT1000001", "8D3A", 9100);
        await DiscoverAsync(1);

        var job = Job(300_000);
        await PrintAsync(9100, job);
        await RoutedAsync();

        Assert.Equal(job, Assert.Single(await JobsAsync(printer)));
        Assert.Empty(_cloud.Queue("FT1000001"));
    }

    [Fact]
    public async Task JobGoesToTheCloudWhenTheLanPrinterIsGone()
    {
        var printer = AddLanPrinter("FT1000001", "127.0.0.2");
        await AddDeviceAsync("FT1000001", "8D3A", 9100);
        await DiscoverAsync(1);
        printer.Dispose();

        var job = Job(5000);
        await PrintAsync(9100, job);
        await RoutedAsync();

        Assert.Equal(job, File.ReadAllBytes(Assert.Single(_cloud.Queue("FT1000001"))));
    }

    [Fact]
    public async Task MultiPrintSendsOneJobToEveryDevice()
    {
        var printer = AddLanPrinter("FT1000001", "127.0.0.2");
        await AddDeviceAsync("FT1000001", "8D3A", 9100);
        await AddDeviceAsync("FT1000003", "A0E2", 9101);
        await DiscoverAsync(1);
        _multiPrint = true;

        var job = Job(5000);
        await PrintAsync(9100, job);
        await RoutedAsync();

        Assert.Equal(job, Assert.Single(await JobsAsync(printer)));
        Assert.Equal(job, File.ReadAllBytes(Assert.Single(_cloud.Queue("FT1000003"))));
        Assert.Empty(_cloud.Queue("FT1000001"));
    }

    [Fact]
    public async Task JobOnAPortWithoutDeviceGoesNowhere()
    {
        var printer = AddLanPrinter("FT1000001", "127.0.0.2");
        await AddDeviceAsync("FT1000001", "8D3A", 9100);
        _listeners.StartPort(9105);
        await DiscoverAsync(1);

        await PrintAsync(9105, Job(5000));
        await RoutedAsync();

        Assert.Empty(await JobsAsync(printer, 0));
        Assert.Empty(_cloud.Queue("FT1000001"));
    }

    [Fact]
    public async Task TwoJobsAtOnceBothArriveWhole()
    {
        var first = AddLanPrinter("FT1000001", "127.0.0.2");
        var second = AddLanPrinter("FT1000002", "127.0.0.3");
        await AddDeviceAsync("FT1000001", "8D3A", 9100);
        await AddDeviceAsync("FT1000002", "51C7", 9101);
        await DiscoverAsync(2);

        var (job1, job2) = (Job(200_000), Job(100_000).Reverse().ToArray());
        await Task.WhenAll(PrintAsync(9100, job1), PrintAsync(9101, job2));
        await RoutedAsync(2);

        Assert.Equal(job1, Assert.Single(await JobsAsync(first)));
        Assert.Equal(job2, Assert.Single(await JobsAsync(second)));
    }
}
