// Cliente HTTP contra el servidor de stock.

using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace StockClient
{
    /// <summary>
    /// Exception type thrown by the request methods of ApiClient. Status holds the HTTP status
    /// code, or 0 when no server is set or no response came back.
    /// </summary>
    public class ApiException : Exception
    {
        public int Status;
        public ApiException(int status, string msg) : base(msg) { Status = status; }
    }

    /// <summary>
    /// JSON endpoints all go through Send and share the 5-second client. The photo methods call the
    /// 20-second client directly, skip JSON parsing and use their own error handling.
    /// </summary>
    public class ApiClient
    {
        private readonly HttpClient _http;
        private readonly HttpClient _httpSlow;   // para las fotos

        public string Host { get; private set; }
        public int Port { get; private set; }

        public ApiClient()
        {
            // Ordinary JSON calls give up after 5 seconds. Photo downloads, uploads and deletes
            // use the separate 20-second client instead.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            _httpSlow = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        }

        /// <summary>
        /// Call this before any request. While Host is null or empty, Send throws with status 0 and
        /// GetPhoto returns null. The port is not checked.
        /// </summary>
        public void SetServer(string host, int port) { Host = host; Port = port; }
        public bool HasServer => !string.IsNullOrEmpty(Host);

        private string Url(string path) { return "http://" + Host + ":" + Port + path; }

        /// <summary>
        /// Serializes the body as UTF-8 JSON, sends it, and turns every failure into an
        /// ApiException, so callers only need to catch that one type.
        /// </summary>
        private async Task<JToken> Send(HttpMethod method, string path, JObject body)
        {
            if (!HasServer) throw new ApiException(0, "Servidor no configurado.");
            HttpResponseMessage resp;
            try
            {
                var req = new HttpRequestMessage(method, Url(path));
                if (body != null) req.Content = new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json");
                resp = await _http.SendAsync(req).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Any failure to get a response, including a timeout, becomes status 0 with a
                // generic message. The original exception is dropped.
                throw new ApiException(0, "No se pudo conectar con el servidor.");
            }
            string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            JToken parsed = null;
            // A body that is empty or not JSON leaves parsed null instead of failing the call.
            try { parsed = JToken.Parse(text); } catch { }
            if (!resp.IsSuccessStatusCode)
            {
                // The message defaults to one showing the numeric status. If the server sent JSON
                // with an "error" field, that text replaces it.
                string msg = "Error del servidor (" + (int)resp.StatusCode + ").";
                if (parsed != null && parsed["error"] != null) msg = parsed["error"].ToString();
                throw new ApiException((int)resp.StatusCode, msg);
            }
            // A success response can still return null when its body was not JSON.
            return parsed;
        }

        /// <summary>
        /// Never throws. A missing server, a transport error, a non-success status, or an "ok"
        /// field that is absent or false all give false.
        /// </summary>
        public async Task<bool> Ping()
        {
            try
            {
                JToken r = await Send(HttpMethod.Get, "/api/ping", null).ConfigureAwait(false);
                return r != null && r["ok"] != null && r["ok"].Value<bool>();
            }
            catch { return false; }
        }

        // Devuelve el producto. Lanza ApiException si falla (también con 404 si no existe).
        public Task<JToken> GetByBarcode(string code) { return Send(HttpMethod.Get, "/api/products/barcode/" + Uri.EscapeDataString(code), null); }
        public Task<JToken> GetProduct(long id) { return Send(HttpMethod.Get, "/api/products/" + id, null); }
        public Task<JToken> Search(string text, bool includeInactive)
        {
            // A null search term is sent as empty text. The term is escaped as a query value, and
            // all=1 also asks for inactive products.
            string p = "/api/products?search=" + Uri.EscapeDataString(text ?? "");
            if (includeInactive) p += "&all=1";
            return Send(HttpMethod.Get, p, null);
        }
        public Task<JToken> Create(JObject product) { return Send(HttpMethod.Post, "/api/products", product); }
        public Task<JToken> Update(long id, JObject fields) { return Send(HttpMethod.Put, "/api/products/" + id, fields); }
        public Task<JToken> SetPrice(long id, decimal price) { return Send(HttpMethod.Post, "/api/products/" + id + "/price", new JObject { ["price"] = price }); }
        /// <summary>
        /// MoveStock and SetStock post to the same endpoint. MoveStock sends a relative "delta"
        /// with the caller's tipo, while SetStock sends an absolute "set" with tipo "ajuste". A
        /// null note is sent as "".
        /// </summary>
        public Task<JToken> MoveStock(long id, int delta, string tipo, string note) { return Send(HttpMethod.Post, "/api/products/" + id + "/stock", new JObject { ["delta"] = delta, ["tipo"] = tipo, ["note"] = note ?? "" }); }
        public Task<JToken> SetStock(long id, int value, string note) { return Send(HttpMethod.Post, "/api/products/" + id + "/stock", new JObject { ["set"] = value, ["tipo"] = "ajuste", ["note"] = note ?? "" }); }
        public Task<JToken> SetActive(long id, bool active) { return Send(HttpMethod.Post, "/api/products/" + id + "/active", new JObject { ["active"] = active }); }
        /// <summary>
        /// Asks the server for at most 100 movements.
        /// </summary>
        public Task<JToken> GetMovements(long id) { return Send(HttpMethod.Get, "/api/products/" + id + "/movements?limit=100", null); }

        // Foto: devuelve null si no tiene o falla.
        public async Task<byte[]> GetPhoto(long id)
        {
            // A missing server, a non-success status and any exception all return null, so callers
            // cannot tell "no photo" apart from a failed request.
            if (!HasServer) return null;
            try
            {
                HttpResponseMessage resp = await _httpSlow.GetAsync(Url("/api/products/" + id + "/photo")).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                return await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
            catch { return null; }
        }

        public async Task UploadPhoto(long id, byte[] jpegBytes)
        {
            // The bytes are labelled image/jpeg as they are; their content is not checked.
            var content = new ByteArrayContent(jpegBytes);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/jpeg");
            HttpResponseMessage resp;
            // A send failure becomes status 0. On a non-success status, the server's error body is
            // not read and a fixed message is used.
            try { resp = await _httpSlow.PostAsync(Url("/api/products/" + id + "/photo"), content).ConfigureAwait(false); }
            catch { throw new ApiException(0, "No se pudo conectar con el servidor."); }
            if (!resp.IsSuccessStatusCode) throw new ApiException((int)resp.StatusCode, "No se pudo subir la foto.");
        }

        public async Task DeletePhoto(long id)
        {
            HttpResponseMessage resp;
            try { resp = await _httpSlow.DeleteAsync(Url("/api/products/" + id + "/photo")).ConfigureAwait(false); }
            catch { throw new ApiException(0, "No se pudo conectar con el servidor."); }
            if (!resp.IsSuccessStatusCode) throw new ApiException((int)resp.StatusCode, "No se pudo borrar la foto.");
        }

        // === Descubrimiento en la red ===
        // Devuelve la IP y el puerto del servidor que responde, o null.
        public static Tuple<string, int> Discover(string address, int discoveryPort, int timeoutMs)
        {
            try
            {
                // Sends one query datagram, then waits for the first valid answer.
                using (var udp = new System.Net.Sockets.UdpClient())
                {
                    udp.EnableBroadcast = true;
                    // A blocked Receive throws once timeoutMs passes, and the catch below turns
                    // that into a break.
                    udp.Client.ReceiveTimeout = timeoutMs;
                    byte[] pregunta = System.Text.Encoding.UTF8.GetBytes("STOCK_DESCUBRIR_V1");
                    // An address that cannot be parsed throws here and ends up as a null result.
                    udp.Send(pregunta, pregunta.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Parse(address), discoveryPort));
                    var remote = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
                    // The overall deadline stops the loop even if unrelated datagrams keep
                    // arriving. Each reply that does not match is ignored and the loop waits
                    // again.
                    int end = Environment.TickCount + timeoutMs;
                    while (Environment.TickCount < end)
                    {
                        byte[] data;
                        try { data = udp.Receive(ref remote); } catch { break; }
                        // The expected reply is "STOCK_SERVIDOR_V1|8765". The host is taken from
                        // the sender's address and the port from the reply text; any further
                        // fields are ignored.
                        string[] partes = System.Text.Encoding.UTF8.GetString(data).Split('|');
                        int puerto;
                        if (partes.Length >= 2 && partes[0] == "STOCK_SERVIDOR_V1" && int.TryParse(partes[1], out puerto))
                            return Tuple.Create(remote.Address.ToString(), puerto);
                    }
                }
            }
            catch { }
            // Reached on timeout, on any socket or parse error, or when no matching reply arrives.
            return null;
        }
    }

    // Actualización automática. Sin URL configurada no hace nada.
    public static class AutoUpdate
    {
        public const string CurrentVersion = "1.0";
        public const string CheckUrl = "";

        public static async Task CheckAndApplyAsync()
        {
            // Nothing is fetched unless CheckUrl has non-whitespace text.
            if (string.IsNullOrWhiteSpace(CheckUrl)) return;
            try
            {
                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(6) })
                {
                    string texto = await http.GetStringAsync(CheckUrl).ConfigureAwait(false);
                    // The expected format is the version on the first line and the installer URL
                    // on the second. Carriage returns are removed so CRLF text works too. Fewer
                    // than two lines means no update.
                    var lineas = texto.Replace("\r", "").Split('\n');
                    if (lineas.Length < 2) return;
                    string versionRemota = lineas[0].Trim(), urlInstalador = lineas[1].Trim();
                    // This is a plain string comparison, so any version text that differs from
                    // CurrentVersion triggers the download.
                    if (versionRemota.Length == 0 || versionRemota == CurrentVersion) return;
                    // The same temp file name is used every time, so an earlier download is
                    // overwritten.
                    string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Stock-Actualizacion.exe");
                    byte[] datos = await http.GetByteArrayAsync(urlInstalador).ConfigureAwait(false);
                    System.IO.File.WriteAllBytes(tmp, datos);
                    // The installer runs through the shell with unattended switches.
                    // Environment.Exit then ends the whole process at once and never returns to
                    // the caller. Any error along the way is swallowed and the app keeps running.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tmp, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS") { UseShellExecute = true });
                    Environment.Exit(0);
                }
            }
            catch { }
        }
    }
}
