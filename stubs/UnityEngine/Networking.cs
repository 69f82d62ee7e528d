// Part of the plain stand-in for the Unity engine, not Unity: UnityWebRequest over HttpClient.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Real HTTP; the answer is taken up by the player loop (Host.Post), where isDone flips and
    /// completed fires. UNITY_STUB_URL_MAP ("from=to;from2=to2") rewrites URL prefixes at each request.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient client = new HttpClient();
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            _ = Send(op);
            return op;
        }

        private async Task Send(UnityWebRequestAsyncOperation op)
        {
            byte[] body = null;
            long code = 0;
            string failure = null;
            Result outcome = Result.Success;
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), MapUrl(url));
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                    message.Content.Headers.TryAddWithoutValidation("Content-Type", headers.GetValueOrDefault("Content-Type", "application/octet-stream"));
                }
                foreach (KeyValuePair<string, string> h in headers)
                    if (!h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) message.Headers.TryAddWithoutValidation(h.Key, h.Value);
                using HttpResponseMessage response = await client.SendAsync(message);
                code = (long)response.StatusCode;
                body = await response.Content.ReadAsByteArrayAsync();
                if (code >= 400)
                {
                    outcome = Result.ProtocolError;
                    failure = "HTTP/1.1 " + code + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                outcome = Result.ConnectionError;
                failure = e is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } ? "Cannot resolve destination host"
                    : e is TaskCanceledException ? "Request timeout" : "Cannot connect to destination host";
            }
            Host.Post(() =>
            {
                responseCode = code;
                result = outcome;
                error = failure;
                // Unity leaves downloadHandler null on a request built without one and drops the
                // body; the stub adds a buffer here so the body is kept.
                downloadHandler ??= new DownloadHandlerBuffer();
                if (body != null) downloadHandler.Receive(body);
                if (result == Result.Success && downloadHandler.error != null)
                {
                    result = Result.DataProcessingError;
                    error = downloadHandler.error;
                }
                isDone = true;
                op.Complete();
            });
        }

        private static string MapUrl(string url)
        {
            string map = Environment.GetEnvironmentVariable("UNITY_STUB_URL_MAP");
            foreach (string pair in (map ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int i = pair.IndexOf('=');
                if (i > 0 && url.StartsWith(pair.Substring(0, i), StringComparison.OrdinalIgnoreCase)) return pair.Substring(i + 1) + url.Substring(i);
            }
            return url;
        }

        /// <summary>
        /// Does nothing in this stub, whereas Unity's Dispose cleans up the request and, by
        /// default, its upload and download handlers.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    public class DownloadHandler
    {
        public byte[] data { get; protected set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
        public string error { get; protected set; }
        internal virtual void Receive(byte[] body) => data = body;
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>Writes the body to its file; data and text stay null.</summary>
    public class DownloadHandlerFile : DownloadHandler
    {
        private readonly string path;
        public DownloadHandlerFile(string path) => this.path = path;

        internal override void Receive(byte[] body)
        {
            try { File.WriteAllBytes(path, body); }
            catch (Exception e) { error = e.Message; }
        }
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        private Texture2D texture;
        /// <summary>
        /// readable is ignored: LoadImage below runs with markNonReadable false, so the texture
        /// stays readable either way, whereas Unity with false gives a texture whose pixels cannot
        /// be read back.
        /// </summary>
        public DownloadHandlerTexture(bool readable) { }

        internal override void Receive(byte[] body)
        {
            data = body;
            texture = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(texture, body, false)) error = "Failed to decode texture";
        }

        /// <summary>The decoded texture; throws when the request has none (failed or not a PNG).</summary>
        public static Texture2D GetContent(UnityWebRequest www)
        {
            var handler = (DownloadHandlerTexture)www.downloadHandler;
            if (handler.texture == null || handler.error != null) throw new InvalidOperationException(handler.error ?? "No texture: " + www.error);
            return handler.texture;
        }
    }
}
