/*
 * Sends a print file as raw bytes over TCP to port 9100 on a LAN device. It returns 0 on success,
 * and -1 if reading the file, connecting or writing throws; every such exception is logged and not
 * rethrown.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BranoLin.Services;

public class LocalTcpPrintService
{
    private readonly AppLogService _log;
    private const int DevicePrintPort = 9100;

    public LocalTcpPrintService(AppLogService log) => _log = log;

    public async Task<int> SendAsync(string filePath, string deviceIp)
    {
        try
        {
            var data = await File.ReadAllBytesAsync(filePath);
            // The client is disposed when the method returns, which closes the connection after
            // the write.
            using var client = new TcpClient();
            await client.ConnectAsync(deviceIp, DevicePrintPort);
            await client.GetStream().WriteAsync(data);
            _log.Info($"LAN print sent to {deviceIp}: {data.Length} bytes");
            return 0;
        }
        catch (Exception ex)
        {
            _log.Error($"LAN print error to {deviceIp}: {ex.Message}");
            return -1;
        }
    }
}
