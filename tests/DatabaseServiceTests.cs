using BranoLin.Models;
using BranoLin.Services;
using Xunit;

// Every test shares the one swconfig.db beside the test assembly, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BranoLin.Tests;

public class DatabaseServiceTests
{
    private readonly DatabaseService _db = new();

    [Fact]
    public void DeviceRowIsAddedGetsItsPrinterAndIsRemoved()
    {
        var sn = Guid.NewGuid().ToString("N");
        _db.AddDevice(sn, 9107, "Front desk");

        var dev = Assert.Single(_db.GetDeviceList(), d => d.Sn == sn);
        Assert.Equal((9107, "Front desk", ""), (dev.TcpPort, dev.DevName, dev.PrinterName));

        _db.UpdateDevicePrinterDriver(sn, "Label printer");
        Assert.Equal("Label printer", _db.GetDeviceList().Single(d => d.Sn == sn).PrinterName);

        _db.RemoveDevice(sn);
        Assert.DoesNotContain(_db.GetDeviceList(), d => d.Sn == sn);
    }

    [Fact]
    public void SysConfAndTokenKeepOnlyTheLastValue()
    {
        _db.SetSysConf(new SystemConfig { MultiPrint = true, ShowMessage = false });
        _db.SetSysConf(new SystemConfig { MultiPrint = false, ShowMessage = true });
        var conf = _db.GetSysConf();
        Assert.Equal((false, true), (conf.MultiPrint, conf.ShowMessage));

        _db.SetToken("first");
        _db.SetToken("second");
        Assert.Equal("second", new DatabaseService().GetToken());
    }

    [Fact]
    public void LogIsWrittenBesideTheProgram()
    {
        var log = new AppLogService();
        var marker = Guid.NewGuid().ToString("N");
        log.Info(marker);
        log.Flush();

        var files = Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "logs"), "app-*.log");
        Assert.Contains(files, f => File.ReadAllText(f).Contains($"[INF] {marker}"));
    }
}
