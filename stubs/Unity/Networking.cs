// Stand-in for UnityEngine.Networking: UnityWebRequest does real HTTP with HttpClient on a
// background task. With the setting STUB_SERVER, requests to hosts that are not loopback go to
// that address instead, keeping path and query (https becomes http, wss becomes ws).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public string contentType;
        public byte[] data => payload;
        /// <summary>
        /// Dispose does nothing in this stub, while Unity's handlers free their native memory.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes = new byte[0];
        public byte[] data => bytes;
        public string text => Encoding.UTF8.GetString(bytes);
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class WWWForm
    {
        readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value));
        public void AddField(string fieldName, int i) => AddField(fieldName, i.ToString());
        public byte[] data => new FormUrlEncodedContent(fields).ReadAsByteArrayAsync().Result;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };

        public string url;
        public string method;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public int timeout;
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; method = "GET"; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, "DELETE");

        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri, "POST")
        {
            uploadHandler = new UploadHandlerRaw(formData.data) { contentType = "application/x-www-form-urlencoded" },
            downloadHandler = new DownloadHandlerBuffer(),
        };

        /// <summary>
        /// Spaces become %20 here, since Uri.EscapeDataString is used, while Unity's EscapeURL
        /// turns them into +.
        /// </summary>
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        /// <summary>Where a URL goes: to STUB_SERVER when set and the host is not loopback.</summary>
        public static string Route(string url)
        {
            string stub = Environment.GetEnvironmentVariable("STUB_SERVER");
            var u = new Uri(url);
            if (string.IsNullOrEmpty(stub) || u.IsLoopback) return url;
            var s = new Uri(stub);
            // Only the authority of STUB_SERVER is kept, and only path and query of the URL, so
            // scheme, host and port are all replaced; ws and wss both become ws, and every other
            // scheme becomes http.
            string scheme = u.Scheme == "wss" || u.Scheme == "ws" ? "ws" : "http";
            return $"{scheme}://{s.Authority}{u.PathAndQuery}";
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            Task.Run(async () =>
            {
                try { await Send(); }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = e is TaskCanceledException ? "Request timeout" : e is HttpRequestException h && h.InnerException != null ? h.InnerException.Message : e.Message;
                }
                isDone = true;
                op.isDone = true;
            });
            return op;
        }

        async Task Send()
        {
            var msg = new HttpRequestMessage(new HttpMethod(method), Route(url));
            string contentType = null;
            foreach (var h in headers)
            {
                if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) contentType = h.Value;
                else msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            if (uploadHandler != null)
            {
                msg.Content = new ByteArrayContent(uploadHandler.payload ?? new byte[0]);
                string ct = contentType ?? uploadHandler.contentType ?? "application/octet-stream";
                msg.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(ct);
            }
            using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            using HttpResponseMessage response = await client.SendAsync(msg, cts.Token);
            responseCode = (long)response.StatusCode;
            byte[] body = await response.Content.ReadAsByteArrayAsync();
            if (downloadHandler != null) downloadHandler.bytes = body;
            if ((int)response.StatusCode >= 400)
            {
                result = Result.ProtocolError;
                error = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
            }
            else result = Result.Success;
        }

        /// <summary>
        /// Disposing here leaves the upload and download handlers alone, while Unity's Dispose also
        /// disposes them by default.
        /// </summary>
        public void Dispose() { }
    }
}
