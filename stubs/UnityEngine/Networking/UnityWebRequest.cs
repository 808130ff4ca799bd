// Stand-in for the Unity engine's web requests (UnityEngine.Networking): real HTTP over .NET's
// HttpClient; the operation completes in the frame after it was sent, once the reply is in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbDELETE = "DELETE";

        /// <summary>How long a frame may wait for a reply before the request fails (seconds).</summary>
        public static float WaitLimit = 10f;

        static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });

        readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders;
        Task<HttpResponseMessage> task;
        byte[] cachedBody;
        bool sent;
        bool done;

        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value.ToString(); }
        public string method { get; set; } = kHttpVerbGET;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => done;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        /// <summary>
        /// These are fixed steps of 0, 0.5 and 1, for this property and downloadProgress. Unity
        /// reports the share of the body actually sent or received.
        /// </summary>
        public float uploadProgress => done ? 1f : sent ? 0.5f : 0f;
        public float downloadProgress => done ? 1f : 0f;
        public ulong downloadedBytes => (ulong)(downloadHandler?.data?.Length ?? 0);

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(Uri uri) { url = uri.ToString(); }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri.ToString());
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Put(string uri, byte[] bodyData) =>
            new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));

        /// <summary>A form post: the fields url-encoded, as Unity's Post(uri, string) does.</summary>
        public static UnityWebRequest Post(string uri, string postData)
        {
            var request = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), null);
            if (!string.IsNullOrEmpty(postData))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(Uri.EscapeDataString(postData).Replace("%26", "&").Replace("%3D", "=")));
                request.uploadHandler.contentType = "application/x-www-form-urlencoded";
            }
            return request;
        }

        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var request = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")));
            request.uploadHandler.contentType = contentType;
            return request;
        }

        /// <summary>
        /// Any name is stored here, even an empty one. Unity rejects a null or empty name and
        /// refuses headers it sets itself, such as Content-Length.
        /// </summary>
        public void SetRequestHeader(string name, string value)
        {
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be modified");
            requestHeaders[name] = value;
        }

        public string GetRequestHeader(string name) => requestHeaders.TryGetValue(name, out string v) ? v : null;

        public string GetResponseHeader(string name) =>
            responseHeaders != null && responseHeaders.TryGetValue(name, out string v) ? v : null;

        public void Abort()
        {
            if (done) return;
            Finish(Result.ConnectionError, "Request aborted");
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (sent) throw new InvalidOperationException("UnityWebRequest has already been sent");
            sent = true;
            var op = new UnityWebRequestAsyncOperation(this);
            cachedBody = (downloadHandler as DownloadHandlerAssetBundle)?.Cached;
            try
            {
                if (cachedBody == null) task = client.SendAsync(BuildMessage(), method == kHttpVerbHEAD ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead);
            }
            catch (Exception e)
            {
                Finish(Result.ConnectionError, e.Message);
            }
            op.advance = o => Advance();
            StandIn.Runtime.AddOperation(op);
            return op;
        }

        HttpRequestMessage BuildMessage()
        {
            var message = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null && uploadHandler.data != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
                string type = uploadHandler.contentType ?? GetRequestHeader("Content-Type") ?? "application/octet-stream";
                message.Content.Headers.TryAddWithoutValidation("Content-Type", type);
            }
            foreach (KeyValuePair<string, string> h in requestHeaders)
            {
                if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    if (message.Content != null)
                    {
                        message.Content.Headers.Remove("Content-Type");
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", h.Value);
                    }
                    continue;
                }
                if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value)) message.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            return message;
        }

        /// <summary>One frame: waits (bounded) for the reply, so that the request completes in the frame after it was sent.</summary>
        bool Advance()
        {
            if (done) return true;
            if (cachedBody != null)
            {
                responseCode = 200;
                downloadHandler.Receive(cachedBody, this);
                Finish(Result.Success, null);
                return true;
            }
            // A timeout of 0, which in Unity means no limit, waits WaitLimit here, and a larger
            // timeout is cut to WaitLimit. For example, timeout 30 with WaitLimit 10 fails after
            // 10 seconds.
            float limit = timeout > 0 ? Math.Min(timeout, WaitLimit) : WaitLimit;
            try
            {
                // This blocks the calling frame until the reply arrives or the limit passes. Unity
                // never blocks the main thread and lets a request span as many frames as it needs.
                if (!task.Wait(TimeSpan.FromSeconds(limit)))
                {
                    Finish(Result.ConnectionError, "Request timeout");
                    return true;
                }
                HttpResponseMessage response = task.Result;
                responseCode = (long)response.StatusCode;
                responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var h in response.Headers) responseHeaders[h.Key] = string.Join(", ", h.Value);
                foreach (var h in response.Content.Headers) responseHeaders[h.Key] = string.Join(", ", h.Value);
                byte[] body = response.Content.ReadAsByteArrayAsync().Result;
                downloadHandler?.Receive(body, this);
                // A handler that fails to decode sets only its own error, and the request still
                // ends as Success here. Unity ends such a request as DataProcessingError.
                if (responseCode >= 400) Finish(Result.ProtocolError, "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase);
                else Finish(Result.Success, null);
            }
            catch (Exception e)
            {
                Exception inner = e is AggregateException a && a.InnerException != null ? a.InnerException : e;
                Finish(Result.ConnectionError, inner is HttpRequestException ? "Cannot connect to destination host" : inner.Message);
            }
            return true;
        }

        void Finish(Result outcome, string message)
        {
            result = outcome;
            error = message;
            done = true;
        }

        public void Dispose()
        {
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        /// <summary>
        /// This is always 1, even before sending, where Unity reports how much of the data has been
        /// uploaded.
        /// </summary>
        public float progress => 1f;
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public abstract class DownloadHandler : IDisposable
    {
        byte[] bytes;

        public bool isDone { get; private set; }
        public byte[] data => bytes;
        /// <summary>
        /// This always decodes as UTF-8. Unity uses the charset named in the response's
        /// Content-Type and falls back to UTF-8 only when none is given.
        /// </summary>
        public string text => bytes == null ? null : Encoding.UTF8.GetString(bytes);
        public string error { get; protected set; }

        internal virtual void Receive(byte[] body, UnityWebRequest request)
        {
            bytes = body;
            isDone = true;
        }

        public virtual void Dispose() { }

        protected static T GetCheckedDownloader<T>(UnityWebRequest www) where T : DownloadHandler
        {
            if (www == null) throw new NullReferenceException("Cannot get content from a null UnityWebRequest object");
            if (!www.isDone) throw new InvalidOperationException("Cannot get content from an unfinished UnityWebRequest object");
            if (www.result == UnityWebRequest.Result.ProtocolError) throw new InvalidOperationException("Cannot get content from an unsuccessful UnityWebRequest object");
            return www.downloadHandler as T ?? throw new InvalidOperationException("Cannot get content from a request without " + typeof(T).Name);
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => GetCheckedDownloader<DownloadHandlerBuffer>(www).text;
    }

    /// <summary>A texture download: the bytes are decoded into a Texture2D (size read from PNG/JPEG headers).</summary>
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D content;
        /// <summary>
        /// This flag is stored but never applied, so the texture stays readable. Unity keeps no
        /// CPU-side copy when readable is false.
        /// </summary>
        readonly bool readable;

        public DownloadHandlerTexture() : this(true) { }
        public DownloadHandlerTexture(bool readable) { this.readable = readable; }

        public Texture2D texture => content;

        internal override void Receive(byte[] body, UnityWebRequest request)
        {
            base.Receive(body, request);
            if (request.responseCode >= 400) return;
            var tex = new Texture2D(2, 2);
            if (tex.LoadImage(body)) content = tex;
            else error = "Failed to decode the texture";
        }

        public static Texture2D GetContent(UnityWebRequest www) => GetCheckedDownloader<DownloadHandlerTexture>(www).texture;
    }

    /// <summary>An asset bundle download: the stand-in's bundle is a scene file (see AssetBundle).</summary>
    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        AssetBundle bundle;
        readonly string url;
        readonly Hash128 hash;
        readonly string name;

        /// <summary>
        /// The crc is dropped by both constructors. Unity checks the bundle against a non-zero crc
        /// and fails the load on a mismatch.
        /// </summary>
        public DownloadHandlerAssetBundle(string url, uint crc) : this(url, default, crc) { }
        public DownloadHandlerAssetBundle(string url, Hash128 hash, uint crc) : this(url, hash, null) { }

        /// <summary>A bundle cached under its name (the URL's last segment unless named) and hash.</summary>
        internal DownloadHandlerAssetBundle(string url, Hash128 hash, string name)
        {
            this.url = url;
            this.hash = hash;
            this.name = Uri.UnescapeDataString(name ?? (string.IsNullOrEmpty(url) ? "bundle" : url.TrimEnd('/').Split('/').Last().Split('?')[0]));
        }

        public AssetBundle assetBundle => bundle;

        /// <summary>The cached copy of this version, which a request loads without the network.</summary>
        internal byte[] Cached => hash.isValid ? Caching.Get(name, hash) : null;

        internal override void Receive(byte[] body, UnityWebRequest request)
        {
            base.Receive(body, request);
            if (request.responseCode >= 400) return;
            bundle = AssetBundle.FromBytes(name, body);
            if (bundle == null) error = "The AssetBundle '" + url + "' couldn't be loaded";
            else if (hash.isValid) Caching.Store(name, hash, body);
        }

        public static AssetBundle GetContent(UnityWebRequest www) => GetCheckedDownloader<DownloadHandlerAssetBundle>(www).assetBundle;
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri) => GetAssetBundle(uri, 0u);
        public static UnityWebRequest GetAssetBundle(string uri, uint crc) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, crc), null);
        /// <summary>
        /// The version is dropped, so the hash is left invalid and nothing is cached. Unity caches
        /// the bundle under this version.
        /// </summary>
        public static UnityWebRequest GetAssetBundle(string uri, uint version, uint crc) => GetAssetBundle(uri, crc);
        public static UnityWebRequest GetAssetBundle(string uri, Hash128 hash, uint crc = 0) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, hash, crc), null);
        public static UnityWebRequest GetAssetBundle(string uri, CachedAssetBundle cachedAssetBundle, uint crc = 0) =>
            new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, cachedAssetBundle.hash, cachedAssetBundle.name), null);
    }
}
