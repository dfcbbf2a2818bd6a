/*
 * Keeps one TCP listener per port, keyed by port number, and re-raises each listener's
 * PrintDataReceived as its own event, passing the file path and port unchanged. Dispose disposes
 * every listener and empties the map.
 */
using System;
using System.Collections.Generic;

namespace BranoLin.Services;

public class TcpServerManager : IDisposable
{
    private readonly Dictionary<int, TcpServerService> _servers = new();
    private readonly AppLogService _log;

    public event Action<string /*file path*/, int /*trigger port*/>? PrintDataReceived;

    public TcpServerManager(AppLogService log) => _log = log;

    /// <summary>Start a listener for the given port.</summary>
    public void StartPort(int port)
    {
        // A port that already has a listener is ignored, so a duplicate call starts nothing.
        if (_servers.ContainsKey(port)) return;
        var svc = new TcpServerService(port, _log);
        // The handler is attached before Start so that no received data is missed.
        svc.PrintDataReceived += (file, p) => PrintDataReceived?.Invoke(file, p);
        svc.Start();
        _servers[port] = svc;
    }

    public void StopPort(int port)
    {
        // Stopping a port with no listener does nothing.
        if (_servers.Remove(port, out var svc)) svc.Dispose();
    }

    public void Dispose()
    {
        foreach (var svc in _servers.Values) svc.Dispose();
        _servers.Clear();
    }
}
