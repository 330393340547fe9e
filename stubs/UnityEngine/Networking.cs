// Stand-in for Unity: UnityEngine.Networking (UnityWebRequest for file:// and http(s), the audio-clip download handler).
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : YieldInstruction
    {
        internal Task m_task;
        internal bool isDone => m_task == null || m_task.IsCompleted;

        // A coroutine yielding on the request resumes in the frame after the request finished.
        internal override bool KeepWaiting()
        {
            // This blocks the calling thread for up to 30 seconds while the request runs, unlike
            // Unity, which never blocks the frame. A request still unfinished after that keeps the
            // coroutine waiting.
            if (m_task != null && !m_task.IsCompleted) m_task.Wait(TimeSpan.FromSeconds(30));
            return !isDone;
        }
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Unity's enum also has DataProcessingError, which this stub never reports.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        public string url { get; }
        public string method { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        internal long responseCode;
        internal byte[] m_data;
        internal AudioType m_audioType;

        public UploadHandlerRaw uploadHandler { get; set; }
        public DownloadHandlerBuffer downloadHandler { get; set; }
        private readonly System.Collections.Generic.Dictionary<string, string> m_headers = new System.Collections.Generic.Dictionary<string, string>();

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public void SetRequestHeader(string name, string value) { m_headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            return new UnityWebRequestAsyncOperation { m_task = Task.Run(() => Fetch()) };
        }

        private void Fetch()
        {
            try
            {
                string path = FilePath(url);
                if (path != null)
                {
                    if (!File.Exists(path)) { Fail(Result.ConnectionError, "Cannot connect to destination host"); return; }
                    m_data = File.ReadAllBytes(path);
                    responseCode = 200;
                    result = Result.Success;
                    // This branch returns before the download handler is filled, so for a file URL
                    // downloadHandler.text stays null in this stub. Unity hands the file's bytes
                    // to the handler.
                    return;
                }
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                foreach (var h in m_headers)
                    if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) req.ContentType = h.Value;
                    else req.Headers[h.Key] = h.Value;
                if (uploadHandler?.m_data != null)
                    using (var body = req.GetRequestStream()) body.Write(uploadHandler.m_data, 0, uploadHandler.m_data.Length);
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var s = resp.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    m_data = ms.ToArray();
                    responseCode = (long)resp.StatusCode;
                }
                if (downloadHandler != null) downloadHandler.m_data = m_data;
                result = Result.Success;
            }
            catch (WebException e) when (e.Response is HttpWebResponse r)
            {
                responseCode = (long)r.StatusCode;
                if (downloadHandler != null)
                    using (var s = r.GetResponseStream())
                    using (var ms = new MemoryStream()) { s.CopyTo(ms); downloadHandler.m_data = ms.ToArray(); }
                Fail(Result.ProtocolError, "HTTP/1.1 " + (int)r.StatusCode + " " + r.StatusDescription);
            }
            catch (Exception e)
            {
                Fail(Result.ConnectionError, e.Message);
            }
        }

        // file://, file:/// and file://// (a "/" joined to an absolute path) all name the same local file.
        internal static string FilePath(string url)
        {
            if (!url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return null;
            string p = Uri.UnescapeDataString(url.Substring(5).TrimStart('/'));
            return p.Length > 1 && p[1] == ':' ? p : "/" + p;
        }

        private void Fail(Result r, string message) { error = message; result = r; }

        public void Dispose() { }
    }

    public class UploadHandlerRaw
    {
        internal readonly byte[] m_data;
        public UploadHandlerRaw(byte[] data) { m_data = data; }
    }

    public class DownloadHandlerBuffer
    {
        internal byte[] m_data;
        public string text => m_data == null ? null : System.Text.Encoding.UTF8.GetString(m_data);
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, "GET") { m_audioType = audioType };
    }

    public static class DownloadHandlerAudioClip
    {
        // The stand-in decodes no audio: a clip named after the file, holding nothing to play.
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www == null || www.result != UnityWebRequest.Result.Success) return null;
            return new AudioClip { name = Path.GetFileNameWithoutExtension(UnityWebRequest.FilePath(www.url) ?? www.url) };
        }
    }
}
