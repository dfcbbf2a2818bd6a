using System;
using BranoLin.Native;

namespace BranoLin.Services;

public class PrinterPortService
{
    private readonly AppLogService _log;

    public PrinterPortService(AppLogService log) => _log = log;

    /// <summary>
    /// Adds a TCP/IP printer port pointing at 127.0.0.1:tcpPort for the given printer.
    /// </summary>
    public int AddPort(string printerName, int tcpPort)
    {
        // The port name is built from the TCP port, so port 9101 gives "FenleTo9101".
        var portName = $"FenleTo{tcpPort}";
        _log.Info($"AddTCPPortForPrinter: printer={printerName} port={portName} ip=127.0.0.1:{tcpPort}");
        try
        {
            // The cast to ushort keeps only the low 16 bits, so values outside 0 to 65535 wrap.
            var result = NativeMethods.AddTCPPortForPrinter(printerName, portName, "127.0.0.1", (ushort)tcpPort);
            _log.Info($"AddTCPPortForPrinter result: {result}");
            return result;
        }
        catch (Exception ex)
        {
            _log.Error($"AddTCPPortForPrinter error: {ex.Message}");
            // Returns -1 on exception; otherwise the native result is passed through unchanged.
            return -1;
        }
    }
}
