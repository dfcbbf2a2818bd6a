// Stand-in for the print cloud server (its open API and its file server) on this machine. It keeps
// the printers of a printers file (serial,check code,type name,state,status per line), hands out
// tokens for the signed password, binds printers and queues each uploaded print file in a folder
// per bound printer. Start: dotnet run --project stubs/CloudServer -- --urls http://127.0.0.1:8080
// [--printers FILE] [--data FOLDER] [--secret S] [--username U] [--tokenSeconds N]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

CloudServer.CloudStandIn.Create(args).Run();

namespace CloudServer
{
    public record TokenRequest(string Account, string Password, long Timestamp);
    public record DeviceRequest(string DevId, string? DevCrc);

    public static class CloudStandIn
    {
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var conf = app.Configuration;
            // The defaults are the placeholders the client signs with.
            var secret = conf["secret"] ?? "YOUR_API_SECRET";
            var username = conf["username"] ?? "YOUR_API_USERNAME";
            var lifetime = TimeSpan.FromSeconds(conf.GetValue("tokenSeconds", 7200));
            var dataDir = Path.GetFullPath(conf["data"] ?? Path.Combine(AppContext.BaseDirectory, "cloud-data"));
            var printers = File.ReadAllLines(conf["printers"] ?? Path.Combine(AppContext.BaseDirectory, "printers.csv"))
                .Select(line => line.Trim().Split(','))
                .Where(f => f.Length == 5)
                .ToDictionary(f => f[0], f => f);
            var tokens = new ConcurrentDictionary<string, DateTime>();

            // A printer is bound while its queue folder exists, so binds outlive a restart.
            string Queue(string sn) => Path.Combine(dataDir, sn);
            IResult Reply(int code, string msg) => Results.Json(new { code, msg });
            IResult? Refuse(HttpRequest req, string? sn)
            {
                if (!tokens.TryGetValue(req.Headers["token"].ToString(), out var until) || until < DateTime.UtcNow)
                    return Reply(401, "token invalid");
                if (sn is not null && !(printers.ContainsKey(sn) && Directory.Exists(Queue(sn))))
                    return Reply(404, "printer not bound");
                return null;
            }

            app.MapPost("/api/getToken", (TokenRequest r) =>
            {
                var signed = Convert.ToHexString(MD5.HashData(Encoding.Latin1.GetBytes(
                    $"secret={secret}&times={r.Timestamp}&username={username}")));
                if (r.Account != "pcCloud" || r.Password != signed) return Reply(403, "wrong account or password");
                var token = Guid.NewGuid().ToString("N");
                tokens[token] = DateTime.UtcNow + lifetime;
                return Results.Json(new { code = 200, msg = "ok", data = new { token } });
            });

            app.MapPost("/api/device/bindPrint", (HttpRequest req, DeviceRequest r) =>
            {
                if (Refuse(req, null) is { } refused) return refused;
                if (!printers.TryGetValue(r.DevId, out var printer)) return Reply(404, "unknown printer");
                if (printer[1] != r.DevCrc) return Reply(403, "wrong check code");
                Directory.CreateDirectory(Queue(r.DevId));
                return Reply(200, "ok");
            });

            app.MapPost("/api/device/unbindPrint", (HttpRequest req, DeviceRequest r) =>
            {
                if (Refuse(req, r.DevId) is { } refused) return refused;
                Directory.Delete(Queue(r.DevId), true);
                return Reply(200, "ok");
            });

            app.MapGet("/api/device/getDevice/{devId}", (HttpRequest req, string devId) =>
            {
                if (Refuse(req, devId) is { } refused) return refused;
                var p = printers[devId];
                return Results.Json(new { code = 200, msg = "ok", data = new { typename = p[2], state = p[3], status = int.Parse(p[4]) } });
            });

            app.MapPost("/api/message/clear", (HttpRequest req, DeviceRequest r) =>
            {
                if (Refuse(req, r.DevId) is { } refused) return refused;
                foreach (var task in Directory.GetFiles(Queue(r.DevId))) File.Delete(task);
                return Reply(200, "ok");
            });

            app.MapPost("/files/ptFile", async (HttpRequest req, string devid, long reqId) =>
            {
                if (Refuse(req, devid) is { } refused) return refused;
                var file = (await req.ReadFormAsync()).Files["file"];
                if (file is null) return Reply(400, "no file");
                // Each upload is its own task, even when a request id comes again.
                await using var task = File.Create(Path.Combine(Queue(devid), $"{reqId}-{Guid.NewGuid():N}.dat"));
                await file.CopyToAsync(task);
                return Reply(200, "ok");
            });

            return app;
        }
    }
}
