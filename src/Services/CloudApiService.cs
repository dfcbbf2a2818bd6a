/*
 * Acts as a client for a remote print-cloud service over HTTP: it fetches an access token, binds
 * and unbinds devices, reads a device's status, uploads a print file and clears queued messages.
 * The token lives in two per-instance fields. It is loaded from the database at construction and
 * saved back whenever a new one is fetched. Each device call first fetches a token when none is
 * marked valid and sends it in a "token" header. It then reads the JSON reply's "code", mapping
 * 200 to 0 and passing other codes through. A reply code of 401 clears the valid flag so a later
 * call fetches again.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using BranoLin.Helpers;

namespace BranoLin.Services
{
    public class CloudApiService
    {
        /// <summary>
        /// Static, so one client and its connection pool serve every instance of this class.
        /// </summary>
        private static readonly HttpClient _http;

        static CloudApiService()
        {
            var handler = new HttpClientHandler();
            // The 15-second timeout covers every request, file uploads included; when it elapses,
            // SendAsync throws and each method's catch returns that method's failure value.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        }

        private string _accessToken = string.Empty;
        /// <summary>
        /// This flag is the only thing the device calls check before sending, so a stale token
        /// stays in use until some reply carries code 401.
        /// </summary>
        private bool _tokenValid;
        private readonly DatabaseService _db;
        private readonly AppLogService _log;
        // The two base addresses can be pointed elsewhere (a stand-in server) by these variables.
        private readonly string _apiBase = Environment.GetEnvironmentVariable("BRANOLIN_API_URL") ?? "https://open.printcloud.example";
        private readonly string _fileBase = Environment.GetEnvironmentVariable("BRANOLIN_FILE_URL") ?? "https://file.printcloud.example";

        /// <summary>
        /// Any non-empty stored token is treated as valid without asking the server; an expired one
        /// is only noticed when the first call gets code 401.
        /// </summary>
        public CloudApiService(DatabaseService db, AppLogService log)
        {
            _db = db;
            _log = log;
            
            // 启动时读取令牌
            var existingToken = _db.GetToken();
            if (!string.IsNullOrEmpty(existingToken))
            {
                _accessToken = existingToken;
                _tokenValid = true;
            }
        }

        /// <summary>
        /// Clears the valid flag before sending, so after any failure the flag stays false and the
        /// next device call tries again. Returns true only when the reply holds a non-empty
        /// data.token; a non-JSON body, a missing property or a network error lands in the catch
        /// and yields false.
        /// </summary>
        public async Task<bool> GetAccessTokenAsync()
        {
            _tokenValid = false;
            // The same millisecond timestamp goes into the password derivation and the request
            // body.
            var timeMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var encodedPassword = CryptoHelper.GeneratePassword(timeMillis);

            var data = new
            {
                account = "pcCloud",
                password = encodedPassword,
                timestamp = timeMillis
            };

            try
            {
                var response = await _http.PostAsJsonAsync($"{_apiBase}/api/getToken", data);
                var content = await response.Content.ReadAsStringAsync();
                _log.Info("GetToken response received");

                var json = JsonDocument.Parse(content).RootElement;
                // GetProperty throws if "data" or "token" is absent, which the catch below turns
                // into false.
                var newToken = json.GetProperty("data").GetProperty("token").GetString();

                if (!string.IsNullOrEmpty(newToken))
                {
                    _accessToken = newToken;
                    _tokenValid = true;
                    // 把新令牌储存在数据库
                    _db.SetToken(newToken);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _log.Error($"GetToken error: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Returns 0 on code 200, -100 when no token could be obtained, -401 when the server
        /// rejected the token, -1 on any exception, and otherwise the server's code. On 401 it
        /// fetches a fresh token at once but does not repeat the bind, so the caller must call
        /// again.
        /// </summary>
        public async Task<int> BindDeviceAsync(string devId, string devCrc)
        {
            // 没有令牌就先获取令牌
            if (!_tokenValid && !await GetAccessTokenAsync())
            {
                return -100;
            }

            var data = new
            {
                devId = devId,
                devCrc = devCrc,
                time = 1200
            };

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBase}/api/device/bindPrint");
                req.Headers.Add("token", _accessToken);
                req.Content = JsonContent.Create(data);

                var res = await _http.SendAsync(req);
                var content = await res.Content.ReadAsStringAsync();
                _log.Info($"BindDevice response: {content}");

                var json = JsonDocument.Parse(content).RootElement;
                // The outcome comes from the JSON body's "code", not the HTTP status; a non-JSON
                // error page makes Parse throw and the method return -1.
                var code = json.GetProperty("code").GetInt32();

                if (code == 401)
                {
                    // 令牌无效，刷新令牌
                    await GetAccessTokenAsync();
                    return -401;
                }

                // For example, code 200 gives 0 and code 500 gives 500.
                return code == 200 ? 0 : code;
            }
            catch (Exception ex)
            {
                _log.Error($"BindDevice error: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Same mapping as the bind call, except that a 401 is returned as 401 and only clears the
        /// flag, with no immediate token fetch.
        /// </summary>
        public async Task<int> UnbindDeviceAsync(string devId)
        {
            if (!_tokenValid && !await GetAccessTokenAsync())
            {
                return -100;
            }

            var data = new { devId };

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBase}/api/device/unbindPrint");
                req.Headers.Add("token", _accessToken);
                req.Content = JsonContent.Create(data);

                var res = await _http.SendAsync(req);
                var content = await res.Content.ReadAsStringAsync();
                _log.Info($"UnbindDevice response: {content}");

                var json = JsonDocument.Parse(content).RootElement;
                var code = json.GetProperty("code").GetInt32();
                if (code == 401) _tokenValid = false;

                return code == 200 ? 0 : code;
            }
            catch (Exception ex)
            {
                _log.Error($"UnbindDevice error: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Every failure (no token, a non-200 code, an exception) returns ("", "", -1), so the
        /// caller cannot tell them apart. Fields missing from a 200 reply default to "" or 0, so an
        /// absent status gives 0, never -1.
        /// </summary>
        public async Task<(string typeName, string state, int status)> GetPrinterStatusAsync(string devId)
        {
            if (!_tokenValid && !await GetAccessTokenAsync())
            {
                return (string.Empty, string.Empty, -1);
            }

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, $"{_apiBase}/api/device/getDevice/{devId}");
                req.Headers.Add("token", _accessToken);

                var res = await _http.SendAsync(req);
                var content = await res.Content.ReadAsStringAsync();

                var json = JsonDocument.Parse(content).RootElement;
                var code = json.GetProperty("code").GetInt32();

                if (code == 200)
                {
                    var data = json.GetProperty("data");
                    var typeName = data.TryGetProperty("typename", out var tn) ? tn.GetString() ?? "" : "";
                    var state = data.TryGetProperty("state", out var st) ? st.GetString() ?? "" : "";
                    // GetInt32 throws if "status" is not a number, and the catch then yields the
                    // failure tuple.
                    var status = data.TryGetProperty("status", out var s) ? s.GetInt32() : 0;
                    return (typeName, state, status);
                }
                else if (code == 401)
                {
                    _tokenValid = false;
                    // Fetches a new token at once, but this call still returns the failure tuple.
                    await GetAccessTokenAsync();
                }
            }
            catch (Exception ex)
            {
                _log.Error($"GetPrinterStatus error: {ex.Message}");
            }

            return (string.Empty, string.Empty, -1);
        }

        /// <summary>
        /// Sends the file as a multipart part named "file" to the file host, with the device id,
        /// type 1 and request id in the query string. Return values follow the same mapping as the
        /// unbind call.
        /// </summary>
        public async Task<int> UploadPrintDataAsync(string filePath, string devId, long requestId)
        {
            if (!_tokenValid && !await GetAccessTokenAsync())
            {
                return -100;
            }

            try
            {
                // The using declarations keep the stream open until the method ends, after
                // SendAsync has read it.
                await using var fileStream = File.OpenRead(filePath);
                using var content = new MultipartFormDataContent();
                
                var fileContent = new StreamContent(fileStream);
                fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/dat");
                content.Add(fileContent, "file", "1234.dat");

                // For example, devId "A1" and requestId 42 give
                // .../files/ptFile?devid=A1&type=1&reqId=42.
                string url = $"{_fileBase}/files/ptFile?devid={devId}&type=1&reqId={requestId}";
                
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Headers.Add("token", _accessToken);
                req.Content = content;

                // A missing or unreadable file throws before sending and yields -1.
                var res = await _http.SendAsync(req);
                var responseContent = await res.Content.ReadAsStringAsync();
                _log.Info($"UploadPrint response: {responseContent}");

                var json = JsonDocument.Parse(responseContent).RootElement;
                var code = json.GetProperty("code").GetInt32();
                // A 401 marks the token invalid, so the next call fetches a new one.
                if (code == 401) _tokenValid = false;

                return code == 200 ? 0 : code;
            }
            catch (Exception ex)
            {
                _log.Error($"UploadPrintData error: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// Posts the device id to the message-clear endpoint. It returns 0, -100, -1 or the server
        /// code in the same way as the unbind call, and its reply body is not logged.
        /// </summary>
        public async Task<int> ClearCloudTasksAsync(string devId)
        {
            if (!_tokenValid && !await GetAccessTokenAsync())
            {
                return -100;
            }

            var data = new { devId };

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{_apiBase}/api/message/clear");
                req.Headers.Add("token", _accessToken);
                req.Content = JsonContent.Create(data);

                var res = await _http.SendAsync(req);
                var content = await res.Content.ReadAsStringAsync();

                var json = JsonDocument.Parse(content).RootElement;
                // Unlike the bind call, a 401 here is returned as is; it marks the token invalid,
                // so the next call fetches a new one.
                var code = json.GetProperty("code").GetInt32();
                if (code == 401) _tokenValid = false;

                return code == 200 ? 0 : code;
            }
            catch (Exception ex)
            {
                _log.Error($"ClearCloudTasks error: {ex.Message}");
                return -1;
            }
        }
    }
}
