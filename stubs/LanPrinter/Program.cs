// Stand-in for a printer on the LAN, for runs inside the private network namespace of test.sh
// only. It answers each {"cmd":"Ping"} sent to 239.100.100.1:9000 with its Pong (serial and
// address) to the sender's port 9001, and saves each job received on its own address, port 9100,
// whole as a .prn file in a folder. Start: dotnet run --project stubs/LanPrinter -- SERIAL
// [ADDRESS, default 127.0.0.2] [FOLDER, default lan-jobs]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

using var printer = new LanPrinter.LanPrinterStandIn(args[0], args.ElementAtOrDefault(1) ?? "127.0.0.2", args.ElementAtOrDefault(2) ?? "lan-jobs");
Console.WriteLine($"LAN printer {args[0]} on {printer.Ip}:9100, jobs in {printer.JobDir}");
await Task.Delay(Timeout.Infinite);

namespace LanPrinter
{
    public sealed class LanPrinterStandIn : IDisposable
    {
        private static readonly IPAddress Group = IPAddress.Parse("239.100.100.1");
        private readonly UdpClient _udp = new();
        private readonly TcpListener _tcp;
        private readonly byte[] _pong;

        public string Ip { get; }
        public string JobDir { get; }

        public LanPrinterStandIn(string sn, string ip, string jobDir)
        {
            Ip = ip;
            JobDir = Directory.CreateDirectory(jobDir).FullName;
            _pong = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { cmd = "Pong", sn, ip }));
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.Bind(new IPEndPoint(IPAddress.Any, 9000));
            _udp.JoinMulticastGroup(Group);
            _tcp = new TcpListener(IPAddress.Parse(ip), 9100);
            _tcp.Start();
            _ = AnswerPingsAsync();
            _ = ReceiveJobsAsync();
        }

        private async Task AnswerPingsAsync()
        {
            while (true)
            {
                try
                {
                    var ping = await _udp.ReceiveAsync();
                    var root = JsonDocument.Parse(ping.Buffer).RootElement;
                    if (root.TryGetProperty("cmd", out var cmd) && cmd.ValueKind == JsonValueKind.String && cmd.GetString() == "Ping")
                        await _udp.SendAsync(_pong, new IPEndPoint(ping.RemoteEndPoint.Address, 9001));
                }
                catch (JsonException)
                {
                    // Not JSON: not a Ping.
                }
                catch
                {
                    return; // closed
                }
            }
        }

        private async Task ReceiveJobsAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _tcp.AcceptTcpClientAsync(); }
                catch { return; }
                _ = SaveJobAsync(client);
            }
        }

        /// <summary>
        /// The job is written under a .part name and renamed once the sender has closed, so every
        /// .prn file is a whole job.
        /// </summary>
        private async Task SaveJobAsync(TcpClient client)
        {
            using (client)
            {
                var job = Path.Combine(JobDir, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}");
                await using (var file = File.Create(job + ".part"))
                    await client.GetStream().CopyToAsync(file);
                File.Move(job + ".part", job + ".prn");
            }
        }

        public void Dispose()
        {
            _udp.Dispose();
            _tcp.Stop();
        }
    }
}
