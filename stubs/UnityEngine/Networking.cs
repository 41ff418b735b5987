// Stand-in for the Unity engine: UnityEngine.Networking's UnityWebRequest with a DownloadHandlerBuffer, making a
// real HTTP request through System.Net (HttpWebRequest) on a pool thread. SendWebRequest returns an async operation
// that a coroutine can yield and whose completed event runs when the response is in. result, responseCode, error
// and downloadHandler are filled as Unity fills them (HTTP status >= 400: ProtocolError with the body kept).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string text => m_Data == null ? null : System.Text.Encoding.UTF8.GetString(m_Data);
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public abstract class UploadHandler : IDisposable
    {
        public virtual void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        readonly List<KeyValuePair<string, string>> m_Headers = new List<KeyValuePair<string, string>>();
        UnityWebRequestAsyncOperation m_Operation;

        public UnityWebRequest(Uri uri, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.uri = uri;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public Uri uri { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => m_Operation != null && m_Operation.isDone;

        public void SetRequestHeader(string name, string value) => m_Headers.Add(new KeyValuePair<string, string>(name, value));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            m_Operation = new UnityWebRequestAsyncOperation { webRequest = this };
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Run();
                m_Operation.SetDone();
            });
            return m_Operation;
        }

        void Run()
        {
            try
            {
                // The uploadHandler is never read, so no request body is sent, even when one is
                // set; Unity sends the upload handler's data with the request.
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = method;
                foreach (var h in m_Headers)
                {
                    switch (h.Key.ToLowerInvariant())
                    {
                        case "user-agent": request.UserAgent = h.Value; break;
                        case "accept": request.Accept = h.Value; break;
                        case "content-type": request.ContentType = h.Value; break;
                        case "referer": request.Referer = h.Value; break;
                        default: request.Headers[h.Key] = h.Value; break;
                    }
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                    Read(response);
            }
            catch (WebException e) when (e.Response is HttpWebResponse response)
            {
                using (response) Read(response);
            }
            catch (WebException e)
            {
                Fail(e.Status == WebExceptionStatus.NameResolutionFailure ? "Cannot resolve destination host"
                    : e.Status == WebExceptionStatus.ConnectFailure ? "Cannot connect to destination host"
                    : e.Status == WebExceptionStatus.Timeout ? "Request timeout"
                    : e.Status == WebExceptionStatus.TrustFailure || e.Status == WebExceptionStatus.SecureChannelFailure ? "Unable to complete SSL connection"
                    : e.Message);
            }
            catch (Exception e)
            {
                Fail(e.Message);
            }
        }

        void Read(HttpWebResponse response)
        {
            responseCode = (long)response.StatusCode;
            using (var body = new MemoryStream())
            {
                response.GetResponseStream()?.CopyTo(body);
                if (downloadHandler != null) downloadHandler.m_Data = body.ToArray();
            }
            if (responseCode >= 400)
            {
                error = "HTTP/1.1 " + responseCode + " " + response.StatusDescription;
                result = Result.ProtocolError;
            }
            else
                result = Result.Success;
        }

        void Fail(string message)
        {
            responseCode = 0;
            error = message;
            result = Result.ConnectionError;
        }

        public void Dispose()
        {
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }
}
