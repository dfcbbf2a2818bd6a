/*
 * Runs the local print pipeline: a TCP listener on the loopback address takes one raw print job
 * per connection, saves it under the application's data folder and raises PrintDataReceived with
 * the file path and port. Alongside it, a UDP service sends multicast ping messages and collects
 * Pong replies into a shared device list, raising DevicesUpdated on each change. The models hold
 * API replies and device data, the helpers build request passwords and job file paths, and the
 * converters turn device and network status into WPF brushes and visibility. Start must run before
 * either service can do any work.
 */
namespace BranoLin.Services {
    public class TcpServerService : System.IDisposable {
        private System.Net.Sockets.TcpListener _listener;
        private readonly AppLogService _log;
        public int Port {
            get;
        }
        /// <summary>
        /// Raised once per saved job with the file path and the port the job came in on.
        /// </summary>
        public event System.Action<string, int> PrintDataReceived;
        /// <summary>
        /// Shared by the accept loop and every client handler, so one Stop ends all of them.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts = new System.Threading.CancellationTokenSource();
        public TcpServerService(int port, AppLogService log) {
            Port = port;
            _log = log;
        }
        /// <summary>
        /// Creates the data folder first, so the first job can be written there. The listener binds
        /// to loopback only, so other machines cannot connect. The accept loop is started without
        /// being awaited, and Start returns at once.
        /// </summary>
        public void Start() {
            BranoLin.Helpers.FileHelper.EnsureDataDirectory();
            _listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, Port);
            _listener.Start();
            _log.Info($"TCP server started on port {Port}");
            _ = AcceptLoopAsync(_cts.Token);
        }
        /// <summary>
        /// Each accepted client is handed to its own handler without awaiting it, so many jobs can
        /// be received at the same time. Stop cancels the token, which ends AcceptTcpClientAsync
        /// with OperationCanceledException and leaves the loop. Other errors are logged, and the
        /// loop goes round again until the token is cancelled.
        /// </summary>
        private async System.Threading.Tasks.Task AcceptLoopAsync(System.Threading.CancellationToken ct) {
            while (!ct.IsCancellationRequested) {
                try {
                    System.Net.Sockets.TcpClient client = await _listener.AcceptTcpClientAsync(ct);
                    _ = HandleClientAsync(client, ct);
                } catch (System.OperationCanceledException) {
                    break;
                } catch (System.Exception ex) {
                    _log.Error($"TcpServer accept error on port {Port}: {ex.Message}");
                }
            }
        }
        /// <summary>
        /// One connection carries exactly one job. Reading goes on until the client closes its side
        /// and ReadAsync returns 0. The whole job is gathered in memory before it is written to
        /// disk.
        /// </summary>
        private async System.Threading.Tasks.Task HandleClientAsync(System.Net.Sockets.TcpClient client, System.Threading.CancellationToken ct) {
            using (client) {
                System.Collections.Generic.List<byte> buf = new System.Collections.Generic.List<byte>(65536);
                byte[] tmp = new byte[65536];
                try {
                    System.Net.Sockets.NetworkStream stream = client.GetStream();
                    int read;
                    while ((read = await stream.ReadAsync(tmp, ct)) > 0) {
                        // The range makes a new array holding only the bytes just read. For
                        // example, a read of 1200 bytes adds exactly those 1200 bytes, never the
                        // rest of the 64 KB buffer.
                        buf.AddRange(tmp[..read]);
                    }
                } catch (System.Exception ex) {
                    // A read error or cancellation leaves the job incomplete, so it is logged and
                    // dropped instead of being saved and printed.
                    _log.Error($"TcpServer receive error on port {Port}: {ex.Message}");
                    return;
                }
                // A client that connects and closes without sending anything creates no file and
                // raises no event.
                if (buf.Count > 0) {
                    string path = BranoLin.Helpers.FileHelper.GetTempFilePath();
                    // The file name holds a unique part, so two jobs that finish within the same
                    // second get their own files.
                    // A job read in full is saved even if the service is stopping meanwhile.
                    await System.IO.File.WriteAllBytesAsync(path, buf.ToArray());
                    _log.Info($"Print data saved: {path} ({buf.Count} bytes) port={Port}");
                    // The event is read once, so a handler removed from another thread after this
                    // point is still called for this job. The handler runs on the receiving task,
                    // not on the UI thread.
                    PrintDataReceived?.Invoke(path, Port);
                }
            }
        }
        public void Stop() {
            _cts.Cancel();
            _listener?.Stop();
        }
        /// <summary>
        /// Stop runs first, so the token is cancelled before its source is disposed.
        /// </summary>
        public void Dispose() {
            Stop();
            _cts.Dispose();
        }
    }
    /// <summary>
    /// Looks for devices on the local network by sending a JSON ping to a multicast group on port
    /// 9000 and listening for Pong replies on port 9001. Pings go out every 8 seconds at first,
    /// then every 30 seconds.
    /// </summary>
    public class UdpDiscoveryService : System.IDisposable {
        private const int SendPort = 9000;
        private const int ListenPort = 9001;
        private readonly AppLogService _log;
        private System.Net.Sockets.UdpClient _udp;
        private System.Threading.Timer _timer;
        /// <summary>
        /// Counts timer ticks within the current mode and is reset to 0 when the slow mode starts.
        /// </summary>
        private int _counter;
        private bool _slowMode;
        public event System.Action DevicesUpdated;
        /// <summary>
        /// Every access in this class is made under a lock on the list itself. Readers from outside
        /// should take the same lock.
        /// </summary>
        public readonly System.Collections.Generic.List<BranoLin.Models.LocalDeviceInfo> LocalDevices = new System.Collections.Generic.List<BranoLin.Models.LocalDeviceInfo>();
        public UdpDiscoveryService(AppLogService log) {
            _log = log;
        }
        public void Start() {
            try {
                _udp = new System.Net.Sockets.UdpClient();
                // The option is set before Bind so that other sockets can share port 9001.
                _udp.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, true);
                _udp.Client.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, ListenPort));
                _udp.JoinMulticastGroup(MulticastGroup);
                // With loopback off, this machine's own pings are not delivered back to the
                // receive loop.
                _udp.MulticastLoopback = false;
                _ = ReceiveLoopAsync();
                SendPing();
                // The first ping goes out at once, and the timer then fires every 8 seconds.
                _timer = new System.Threading.Timer(_ => OnTimer(), null, 8000, 8000);
            } catch (System.Exception ex) {
                _log.Error("UDP discovery start error: " + ex.Message);
            }
        }
        /// <summary>
        /// In fast mode the service switches to slow mode on the fourth tick (about 32 s) if a
        /// device has answered, or on the 101st tick otherwise. The switching tick resets _counter
        /// to 0, and 0 % 3 is 0, so the list is cleared at once. After that the list is cleared
        /// every third 30 s tick (every 90 s), and devices reappear only when they answer the ping
        /// sent at the end of that same tick.
        /// </summary>
        private void OnTimer() {
            _counter++;
            if (!_slowMode) {
                if (_counter > 100 || LocalDevices.Count > 0 && _counter > 3) {
                    _slowMode = true;
                    _counter = 0;
                    _timer?.Change(30000, 30000);
                    _log.Info("UDP discovery switched to 30s interval");
                }
            }
            if (_slowMode && _counter % 3 == 0) {
                lock (LocalDevices) {
                    LocalDevices.Clear();
                }
                DevicesUpdated?.Invoke();
            }
            SendPing();
        }
        private void SendPing() {
            try {
                byte[] payload = System.Text.Encoding.UTF8.GetBytes("{\"cmd\":\"Ping\"}");
                _udp?.Send(payload, payload.Length, new System.Net.IPEndPoint(MulticastGroup, SendPort));
            } catch (System.Exception ex) {
                _log.Error("UDP ping send error: " + ex.Message);
            }
        }
        /// <summary>
        /// The loop ends on the first error, which also covers the socket being closed by Dispose.
        /// Errors are not logged here.
        /// </summary>
        private async System.Threading.Tasks.Task ReceiveLoopAsync() {
            while (_udp != null) {
                try {
                    System.Net.Sockets.UdpReceiveResult result = await _udp.ReceiveAsync();
                    string json = System.Text.Encoding.UTF8.GetString(result.Buffer);
                    ProcessPong(json);
                } catch {
                    break;
                }
            }
        }
        /// <summary>
        /// Messages without cmd equal to "Pong", including the service's own ping format, are
        /// ignored. A missing sn or ip becomes an empty string, so every Pong without an sn lands
        /// in the same entry. Devices are matched by sn: a known sn only has its IP updated, and a
        /// new one is added.
        /// </summary>
        private void ProcessPong(string json) {
            try {
                using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(json);
                System.Text.Json.JsonElement root = doc.RootElement;
                if (!root.TryGetProperty("cmd", out System.Text.Json.JsonElement cmdElement) || cmdElement.GetString() != "Pong") {
                    return;
                }
                string sn = root.TryGetProperty("sn", out System.Text.Json.JsonElement snElement) ? snElement.GetString() ?? "" : "";
                string ip = root.TryGetProperty("ip", out System.Text.Json.JsonElement ipElement) ? ipElement.GetString() ?? "" : "";
                lock (LocalDevices) {
                    BranoLin.Models.LocalDeviceInfo existing = System.Linq.Enumerable.FirstOrDefault(LocalDevices, device => device.Sn == sn);
                    if (existing != null) {
                        if (existing.DeviceIp != ip) {
                            existing.DeviceIp = ip;
                        }
                    } else {
                        LocalDevices.Add(new BranoLin.Models.LocalDeviceInfo(){Sn = sn, DeviceIp = ip});
                    }
                }
                _log.Info("UDP Pong: sn=" + sn + " ip=" + ip);
                // The event is raised after the lock is released and runs on the receive task, not
                // on the UI thread.
                DevicesUpdated?.Invoke();
            } catch (System.Exception ex) {
                _log.Error("UDP pong parse error: " + ex.Message);
            }
        }
        /// <summary>
        /// The timer is disposed first, so no tick can send on a closed socket after this point.
        /// </summary>
        public void Dispose() {
            _timer?.Dispose();
            _udp?.Close();
            _udp?.Dispose();
        }
        private static readonly System.Net.IPAddress MulticastGroup = System.Net.IPAddress.Parse("239.100.100.1");
    }
}
namespace BranoLin.Models {
    /// <summary>
    /// Generic wrapper for API replies, with its JSON keys fixed to code, msg and data whatever the
    /// C# property names are.
    /// </summary>
    public class ApiResponse<T> {
        [System.Text.Json.Serialization.JsonPropertyName("code")]
        public int Code {
            get;
            set;
        }
        [System.Text.Json.Serialization.JsonPropertyName("msg")]
        public string Msg {
            get;
            set;
        }
        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public T Data {
            get;
            set;
        }
    }
    public class TokenData {
        [System.Text.Json.Serialization.JsonPropertyName("token")]
        public string Token {
            get;
            set;
        }
    }
    public class DeviceData {
        [System.Text.Json.Serialization.JsonPropertyName("typename")]
        public string TypeName {
            get;
            set;
        }
        [System.Text.Json.Serialization.JsonPropertyName("state")]
        public string State {
            get;
            set;
        }
        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public int Status {
            get;
            set;
        }
    }
    public class DeviceInfo {
        public int TcpPort {
            get;
            set;
        }
        public string Sn {
            get;
            set;
        } = string.Empty;
        public string DevName {
            get;
            set;
        } = string.Empty;
        public string PrinterName {
            get;
            set;
        } = string.Empty;
        public string NetworkState {
            get;
            set;
        } = string.Empty;
        public string DeviceType {
            get;
            set;
        } = string.Empty;
        /// <summary>
        /// The default of -1 falls into the default case of DeviceStatusToColorConverter, so a
        /// device with no status reported shows the offline brush.
        /// </summary>
        public int Status {
            get;
            set;
        } = -1;
    }
    public class LocalDeviceInfo {
        public string Sn {
            get;
            set;
        } = string.Empty;
        public string DeviceIp {
            get;
            set;
        } = string.Empty;
    }
    public class SystemConfig {
        public bool MultiPrint {
            get;
            set;
        }
        public bool ShowMessage {
            get;
            set;
        }
    }
}
namespace BranoLin.Helpers {
    public static class CryptoHelper {
        /// <summary>
        /// Builds a query-style string with the millisecond timestamp between the fixed fields,
        /// encodes it as Latin-1, hashes it with MD5 and returns 32 uppercase hex characters. The
        /// same timestamp always gives the same password.
        /// </summary>
        public static string GeneratePassword(long timestampMs) {
            string payload = $"secret=YOUR_API_SECRET&times={timestampMs}&username=YOUR_API_USERNAME";
            return System.Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.Latin1.GetBytes(payload)));
        }
    }
    public static class FileHelper {
        public static void EnsureDataDirectory() {
            // Does nothing if the folder already exists.
            System.IO.Directory.CreateDirectory(DataDir);
        }
        /// <summary>
        /// Names have the form "{Unix seconds}-{32 hex digits}.dat", so sorting them by name gives
        /// roughly the order in which they arrived.
        /// </summary>
        public static string GetTempFilePath() {
            long seconds = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return System.IO.Path.Combine(DataDir, $"{seconds}-{System.Guid.NewGuid():N}.dat");
        }
        /// <summary>
        /// Any error is ignored, so callers can use this for cleanup without their own try.
        /// </summary>
        public static void SafeDelete(string path) {
            try {
                System.IO.File.Delete(path);
            } catch {
            }
        }
        /// <summary>
        /// Kept under the application's base directory, not the working directory, so the path
        /// stays the same however the program is started.
        /// </summary>
        private static readonly string DataDir = System.IO.Path.Combine(System.AppContext.BaseDirectory, "data");
    }
}
namespace BranoLin.Converters {
    [System.Windows.Data.ValueConversion(typeof(bool), typeof(System.Windows.Visibility))]
    public class BoolToVisibilityConverter : System.Windows.Data.IValueConverter {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // A null or non-bool value gives Collapsed, which hides the element rather than just
            // leaving empty space.
            return value is bool flag && flag ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Both Hidden and Collapsed map back to false.
            return value is System.Windows.Visibility visibility && visibility == System.Windows.Visibility.Visible;
        }
    }
    [System.Windows.Data.ValueConversion(typeof(int), typeof(System.Windows.Media.Brush))]
    public class DeviceStatusToColorConverter : System.Windows.Data.IValueConverter {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // A non-int value gets plain gray, not a theme brush. Any int not listed, such as the
            // default -1, gets the offline brush. FindResource throws if the application does not
            // define the named brush.
            if (value is int status) {
                switch (status) {
                case 0:
                    return (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("StatusNormalBrush");
                case 101:
                case 102:
                    return (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("StatusWarningBrush");
                case 109:
                    return (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("StatusErrorBrush");
                default:
                    return (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("StatusOfflineBrush");
                }
            }
            return System.Windows.Media.Brushes.Gray;
        }
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // UnsetValue tells the binding that no value flows back to the source.
            return System.Windows.DependencyProperty.UnsetValue;
        }
    }
    [System.Windows.Data.ValueConversion(typeof(string), typeof(System.Windows.Media.Brush))]
    public class NetworkStateToColorConverter : System.Windows.Data.IValueConverter {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            // Labels are matched exactly, in English or Chinese. A null or unknown label falls to
            // gray.
            switch (value as string) {
            case "局域网":
                return (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("StatusLanBrush");
            case "在线":
            case "online":
                return (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("StatusOnlineBrush");
            case "offline":
            case "离线":
                return (System.Windows.Media.Brush)System.Windows.Application.Current.FindResource("StatusOfflineBrush");
            default:
                return System.Windows.Media.Brushes.Gray;
            }
        }
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            return System.Windows.DependencyProperty.UnsetValue;
        }
    }
}
namespace BranoLin.Native {
    internal static class NativeMethods {
        /// <summary>
        /// Strings are marshalled as ANSI with the stdcall convention. The port must fit in a
        /// ushort (0 to 65535). The meaning of the returned int is defined by the native library.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("Add_TCPPort_Dll.dll", EntryPoint = "AddTCPPortForPrinter", CharSet = System.Runtime.InteropServices.CharSet.Ansi, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int AddTCPPortForPrinter(string strPrinterName, string strTcpPortName, string strIpAddr, ushort portNumber);
    }
}
