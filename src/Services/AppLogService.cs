/*
 * Configures the global Serilog logger to write daily rolling files under a logs folder beside the
 * executable, and wraps its info, warn, error and close calls.
 */
using System.IO;
using Serilog;

namespace BranoLin.Services;

public class AppLogService
{
    public AppLogService()
    {
        var logPath = Path.Combine(AppContext.BaseDirectory, "logs", "app-.log");
        // Each construction replaces the static global logger; it keeps seven daily files and caps
        // each at 1 GiB.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(
                logPath,
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                retainedFileCountLimit: 7,
                fileSizeLimitBytes: 1_073_741_824)
            .CreateLogger();
    }

    public void Info(string msg)  => Log.Information(msg);
    public void Warn(string msg)  => Log.Warning(msg);
    public void Error(string msg) => Log.Error(msg);
    public void Flush()           => Log.CloseAndFlush();
}
