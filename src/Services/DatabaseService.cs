/*
 * Keeps the app's settings in a SQLite file named swconfig.db in the application's base directory,
 * and creates its three tables when the service is constructed. Every method opens its own
 * connection and disposes it before returning, so no connection outlives a call. The token and
 * sysconf tables are kept at a single row by deleting before inserting. Device rows are looked up
 * by sn, and their port number and the sysconf flags are stored as text and converted on the way
 * in and out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dapper;
using Microsoft.Data.Sqlite;
using BranoLin.Models;

namespace BranoLin.Services;

public class DatabaseService : IDisposable
{
    /// <summary>
    /// Points at swconfig.db beside the executable; Microsoft.Data.Sqlite creates the file on first
    /// open if it does not exist.
    /// </summary>
    private readonly string _connStr;

    public DatabaseService()
    {
        var exeDir = AppContext.BaseDirectory;
        var dbPath = Path.Combine(exeDir, "swconfig.db");
        _connStr = $"Data Source={dbPath}";
        // Runs at construction so that every later method can assume the tables exist.
        InitializeSchema();
    }

    private void InitializeSchema()
    {
        using var conn = OpenConnection();
        // IF NOT EXISTS lets this run on every start without touching existing rows.
        conn.Execute("""
            CREATE TABLE IF NOT EXISTS token (
                token TEXT
            )
            """);
        // The port column is TEXT, so AddDevice writes it as a string and GetDeviceList parses it
        // back.
        conn.Execute("""
            CREATE TABLE IF NOT EXISTS device (
                sn TEXT,
                port TEXT,
                devname TEXT,
                printer_driver TEXT
            )
            """);
        conn.Execute("""
            CREATE TABLE IF NOT EXISTS sysconf (
                multi TEXT,
                msg TEXT
            )
            """);
    }

    /// <summary>
    /// Returns an already open connection that the caller must dispose.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var conn = new SqliteConnection(_connStr);
        conn.Open();
        return conn;
    }

    // ---- Token ----

    public string? GetToken()
    {
        using var conn = OpenConnection();
        // Returns null when no token has been stored yet.
        return conn.QueryFirstOrDefault<string>("SELECT token FROM token LIMIT 1");
    }

    public void SetToken(string token)
    {
        using var conn = OpenConnection();
        // Clearing the table first keeps at most one token row, so GetToken's LIMIT 1 reads the
        // latest value.
        conn.Execute("DELETE FROM token");
        conn.Execute("INSERT INTO token (token) VALUES (@token)", new { token });
    }

    // ---- Device ----

    public List<DeviceInfo> GetDeviceList()
    {
        using var conn = OpenConnection();
        var rows = conn.Query("SELECT sn, port, devname, printer_driver FROM device");
        var list = new List<DeviceInfo>();
        foreach (var row in rows)
        {
            // A null column becomes an empty string, and a port that is null or not numeric
            // becomes 0; for example, "9101" gives 9101.
            var d = new DeviceInfo
            {
                Sn = row.sn ?? string.Empty,
                TcpPort = int.TryParse((string?)row.port, out var p) ? p : 0,
                DevName = row.devname ?? string.Empty,
                PrinterName = row.printer_driver ?? string.Empty
            };
            list.Add(d);
        }
        return list;
    }

    public void AddDevice(string sn, int port, string devName)
    {
        using var conn = OpenConnection();
        // printer_driver is left NULL here and reads back as an empty string until
        // UpdateDevicePrinterDriver sets it.
        conn.Execute(
            "INSERT INTO device (sn, port, devname) VALUES (@sn, @port, @devName)",
            new { sn, port = port.ToString(), devName });
    }

    public void UpdateDevicePrinterDriver(string sn, string printerDriver)
    {
        using var conn = OpenConnection();
        // Changes every row with this sn, and does nothing if no row matches.
        conn.Execute(
            "UPDATE device SET printer_driver = @printerDriver WHERE sn = @sn",
            new { sn, printerDriver });
    }

    public void RemoveDevice(string sn)
    {
        using var conn = OpenConnection();
        conn.Execute("DELETE FROM device WHERE sn = @sn", new { sn });
    }

    // ---- SysConf ----

    public SystemConfig GetSysConf()
    {
        using var conn = OpenConnection();
        // An empty table yields the defaults of a new SystemConfig.
        var row = conn.QueryFirstOrDefault("SELECT multi, msg FROM sysconf LIMIT 1");
        if (row is null)
            return new SystemConfig();
        // Only the exact text "1" counts as true, so "0", null or any other value gives false.
        return new SystemConfig
        {
            MultiPrint = (string?)row.multi == "1",
            ShowMessage = (string?)row.msg == "1"
        };
    }

    public void SetSysConf(SystemConfig config)
    {
        using var conn = OpenConnection();
        conn.Execute("DELETE FROM sysconf");
        // Writes "1" or "0", the same encoding GetSysConf reads back.
        conn.Execute(
            "INSERT INTO sysconf (multi, msg) VALUES (@multi, @msg)",
            new { multi = config.MultiPrint ? "1" : "0", msg = config.ShowMessage ? "1" : "0" });
    }

    // ---- IDisposable ----
    public void Dispose()
    {
        // Connections are opened/closed per method; nothing to release here.
    }
}
