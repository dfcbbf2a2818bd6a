/*
 * Sends a received print file to registered devices, trying the LAN first and falling back to the
 * cloud. RouteAsync chooses the target devices and gives them one shared request id. For each
 * device, SendToDeviceAsync looks for a discovered LAN device with the same serial number. If one
 * is found, the file goes over TCP, and the cloud upload is used only when that send returns a
 * non-zero code. A device with no LAN match goes straight to the cloud.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BranoLin.Models;

namespace BranoLin.Services;

public class PrintJobRouter
{
    private readonly CloudApiService _cloud;
    private readonly LocalTcpPrintService _lanPrint;
    private readonly UdpDiscoveryService _discovery;
    private readonly AppLogService _log;

    public PrintJobRouter(CloudApiService cloud, LocalTcpPrintService lanPrint,
                          UdpDiscoveryService discovery, AppLogService log)
    {
        _cloud = cloud;
        _lanPrint = lanPrint;
        _discovery = discovery;
        _log = log;
    }

    /// <summary>
    /// Routes a received print file either to LAN or cloud based on device availability.
    /// multiPrintMode: true = send to all registered devices, false = send to the device matching triggerPort.
    /// </summary>
    public async Task RouteAsync(string filePath, int triggerPort, IReadOnlyList<DeviceInfo> devices, bool multiPrintMode)
    {
        // Unix seconds, taken once, so every device in this call gets the same id.
        var requestId = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        
        if (multiPrintMode)
        {
            // Devices are sent to one after another, each awaited before the next starts.
            foreach (var dev in devices)
                await SendToDeviceAsync(filePath, dev, requestId);
        }
        else
        {
            // Picks the first device whose TcpPort matches the port the job came in on; if none
            // matches, nothing is sent.
            var dev = devices.FirstOrDefault(d => d.TcpPort == triggerPort);
            if (dev is not null)
                await SendToDeviceAsync(filePath, dev, requestId);
        }
    }

    private async Task SendToDeviceAsync(string filePath, DeviceInfo dev, long requestId)
    {
        LocalDeviceInfo? lanDev;
        // Reads the discovery collection under a lock on that same object, so the lookup is
        // coordinated with any other code that locks it.
        lock (_discovery.LocalDevices)
            lanDev = _discovery.LocalDevices.FirstOrDefault(d => d.Sn == dev.Sn);

        if (lanDev is not null)
        {
            _log.Info($"Routing via LAN: sn={dev.Sn} ip={lanDev.DeviceIp}");
            int result = await _lanPrint.SendAsync(filePath, lanDev.DeviceIp);
            // LocalTcpPrintService returns -1 on any error, and that triggers the cloud upload.
            if (result != 0)
            {
                _log.Info($"LAN failed, fallback to Cloud: sn={dev.Sn}");
                await _cloud.UploadPrintDataAsync(filePath, dev.Sn, requestId);
            }
        }
        else
        {
            _log.Info($"Routing via Cloud: sn={dev.Sn}");
            await _cloud.UploadPrintDataAsync(filePath, dev.Sn, requestId);
        }
    }
}
