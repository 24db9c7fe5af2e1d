// Stand-in for UnityEngine.Networking (Unity engine): UnityWebRequest with real HTTP, sent to the UNITY_WEB_BASE setting
// (base + the request's path and query, header X-Original-Host); without that setting a request fails as an unreachable host.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        internal byte[] bytes;
        public string text => bytes == null ? "" : System.Text.Encoding.UTF8.GetString(bytes);
        /// <summary>
        /// Does nothing in this stub, whereas Unity's DownloadHandler.Dispose cleans up the
        /// resources the handler holds.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public class UploadHandler : IDisposable
    {
        internal byte[] bytes;
        /// <summary>
        /// Empty here, whereas Unity's UploadHandler.Dispose cleans up the resources the handler
        /// holds.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { bytes = data; }
    }

    // Done once the answer is in, and never in the frame the request went out, so a coroutine waits at least a frame as in Unity;
    // asked after that, it waits for the answer (the host's web stand-in is near), so scripted frames see it come in.
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        internal int sentFrame;

        public override bool isDone
        {
            get
            {
                if (task == null || Time.frameCount == sentFrame) return false;
                if (!task.IsCompleted) task.Wait();
                if (!finished) Complete();
                return true;
            }
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public const string kHttpVerbPOST = "POST";

        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        private UnityWebRequestAsyncOperation op;

        private readonly string url, method;
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+");

        public void SetRequestHeader(string name, string value)
        {
            if (op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot modify headers");
            headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (op != null) throw new InvalidOperationException("UnityWebRequest has already been sent");
            op = new UnityWebRequestAsyncOperation { sentFrame = Time.frameCount };
            op.task = Send();
            return op;
        }

        private async Task Send()
        {
            string web = Environment.GetEnvironmentVariable("UNITY_WEB_BASE");
            if (string.IsNullOrEmpty(web) || !Uri.TryCreate(url, UriKind.Absolute, out Uri target))
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host");
                return;
            }
            var to = new Uri(web.TrimEnd('/') + target.PathAndQuery);
            var msg = new HttpRequestMessage(new HttpMethod(method), to);
            msg.Headers.TryAddWithoutValidation("X-Original-Host", target.Host);
            if (uploadHandler != null) msg.Content = new ByteArrayContent(uploadHandler.bytes ?? new byte[0]);
            foreach (var h in headers)
                if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value) && msg.Content != null)
                {
                    msg.Content.Headers.Remove(h.Key);
                    msg.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                }
            using var cut = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            try
            {
                using HttpResponseMessage res = await client.SendAsync(msg, cut.Token).ConfigureAwait(false);
                byte[] body = await res.Content.ReadAsByteArrayAsync(cut.Token).ConfigureAwait(false);
                responseCode = (long)res.StatusCode;
                if (downloadHandler != null) downloadHandler.bytes = body;
                if (responseCode >= 400) Fail(Result.ProtocolError, "HTTP/1.1 " + responseCode + " " + res.ReasonPhrase);
                else result = Result.Success;
            }
            catch (OperationCanceledException)
            {
                Fail(Result.ConnectionError, "Request timeout");
            }
            catch (HttpRequestException)
            {
                Fail(Result.ConnectionError, "Cannot connect to destination host");
            }
        }

        private void Fail(Result r, string why)
        {
            result = r;
            error = why;
        }

        /// <summary>
        /// Only the handlers' empty Dispose calls run here, and a send still under way goes on to
        /// the end. Unity's Dispose also cleans up the request's own resources, not just its
        /// handlers.
        /// </summary>
        public void Dispose()
        {
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }
    }
}
