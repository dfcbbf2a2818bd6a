using BranoLin.Services;
using Xunit;

namespace BranoLin.Tests;

public class PrinterPortServiceTests
{
    [Fact]
    public void PortForTheDeviceIsAskedOfTheNativeLibrary()
    {
        var printer = $"Label {Guid.NewGuid():N}";
        Assert.Equal(0, new PrinterPortService(new AppLogService()).AddPort(printer, 9100));

        var requests = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Add_TCPPort_Dll.log"));
        Assert.Equal($"{printer}\tFenleTo9100\t127.0.0.1\t9100", requests[^1]);
    }
}
