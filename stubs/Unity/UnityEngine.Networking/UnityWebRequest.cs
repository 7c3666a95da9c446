// Stand-in for the Unity engine: UnityWebRequest, doing real HTTP through one shared HttpClient.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// One HTTP exchange. The transfer runs off the loop thread; its outcome is stored and the
    /// operation completed on the loop thread (EngineLoop.Post), as Unity reports it in a frame.
    /// When UNITY_HTTPS_REDIRECT names an origin, every https:// URL goes there instead.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbPOST = "POST";

        // Per-request timeouts apply through cancellation; Unity's 0 means none.
        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly string url;
        private readonly string method;
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource disposal = new CancellationTokenSource();

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        public UploadHandlerRaw uploadHandler { get; set; }

        public DownloadHandlerBuffer downloadHandler { get; set; }

        /// <summary>Whole seconds; 0 waits for ever.</summary>
        public int timeout { get; set; }

        public Result result { get; private set; }

        public long responseCode { get; private set; }

        /// <summary>Null on success; otherwise what Unity reports, e.g. "HTTP/1.1 404 Not Found".</summary>
        public string error { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            // Any name is accepted, and a later value replaces one whose name differs only in
            // case; Unity refuses header changes once the request has been sent, while this stub
            // keeps storing them.
            headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            HttpRequestMessage message = BuildMessage();
            // Each call starts a new transfer; Unity throws when a request that was already sent
            // is sent again, but this stub sends it once more.
            _ = Task.Run(() => TransferAsync(message, operation));
            return operation;
        }

        /// <summary>Aborts a transfer still running.</summary>
        public void Dispose()
        {
            // Only the transfer is cancelled; Unity also disposes the upload and download handlers
            // by default, but this stub leaves them alone.
            disposal.Cancel();
        }

        public static string EscapeURL(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        private HttpRequestMessage BuildMessage()
        {
            var target = new Uri(url);
            string redirect = Environment.GetEnvironmentVariable("UNITY_HTTPS_REDIRECT");
            if (target.Scheme == Uri.UriSchemeHttps && !string.IsNullOrWhiteSpace(redirect))
            {
                target = new Uri(redirect.TrimEnd('/') + target.PathAndQuery);
            }

            var message = new HttpRequestMessage(new HttpMethod(method), target);
            if (uploadHandler != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
            }

            foreach (KeyValuePair<string, string> header in headers)
            {
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            return message;
        }

        private async Task TransferAsync(HttpRequestMessage message, UnityWebRequestAsyncOperation operation)
        {
            Result outcome;
            long code = 0;
            string failure = null;
            byte[] body = null;
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(disposal.Token);
            if (timeout > 0)
            {
                cancellation.CancelAfter(TimeSpan.FromSeconds(timeout));
            }

            try
            {
                using HttpResponseMessage response = await client.SendAsync(message, cancellation.Token);
                body = await response.Content.ReadAsByteArrayAsync(cancellation.Token);
                code = (long)response.StatusCode;
                outcome = code >= 400 ? Result.ProtocolError : Result.Success;
                if (code >= 400)
                {
                    failure = $"HTTP/1.1 {code} {response.ReasonPhrase}";
                }
            }
            catch (OperationCanceledException)
            {
                outcome = Result.ConnectionError;
                failure = disposal.IsCancellationRequested ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException)
            {
                outcome = Result.ConnectionError;
                failure = "Cannot connect to destination host";
            }
            finally
            {
                message.Dispose();
            }

            EngineLoop.Post(() =>
            {
                result = outcome;
                responseCode = code;
                error = failure;
                downloadHandler?.Receive(body);
                operation.Finish();
            });
        }
    }
}
