// ============================================================
//  RENRIVAN — Discord Webhook helper
//  Queued, rate-limited POST to a Discord channel webhook.
// ============================================================

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace RenriVan.Episode3.Integrations
{
    /// <summary>
    /// Background worker that posts Discord embeds through a webhook URL.
    /// Call <see cref="Enqueue"/> from any thread (server-side only).
    /// Posts are throttled so Discord doesn't nuke the IP with 429s.
    /// </summary>
    public static class DiscordWebhook
    {
        /// <summary>
        /// Holds pending message strings shared by Enqueue callers and the worker thread. Every
        /// read and write happens under _lock.
        /// </summary>
        private static readonly Queue<string> _queue = new Queue<string>();
        private static readonly object _lock = new object();
        private static Thread _worker;
        /// <summary>
        /// Written only while _lock is held. A true value means a worker thread exists or has just
        /// been started.
        /// </summary>
        private static volatile bool _running;

        /// <summary>
        /// The sleep follows every send attempt, including failed ones, so the gap between posts
        /// holds even when errors occur.
        /// </summary>
        private const int MinIntervalMs = 1400; // ~43 req/min max (below 60 limit)
        /// <summary>
        /// The cap applies both to new messages and to messages re-queued after a 429. Anything
        /// over the cap is dropped silently.
        /// </summary>
        private const int MaxQueue = 200;

        /// <summary>Enqueue a plain discord message. Safe from main thread.</summary>
        public static void Enqueue(string content)
        {
            if (string.IsNullOrEmpty(content)) return;
            if (Episode3Config.DiscordEnabled?.Value != true) return;
            string url = Episode3Config.DiscordWebhookUrl?.Value;
            // Only https URLs are accepted. With an empty or non-https URL, the message is
            // discarded before it is queued.
            if (string.IsNullOrEmpty(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;

            lock (_lock)
            {
                if (_queue.Count >= MaxQueue) return; // drop if backlogged
                _queue.Enqueue(content);
                // The worker is started inside the lock, so two callers cannot both see _running
                // as false and start two threads.
                EnsureWorker();
                // Wakes the worker if it is blocked in Monitor.Wait.
                Monitor.Pulse(_lock);
            }
        }

        private static void EnsureWorker()
        {
            if (_running) return;
            _running = true;
            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "AuroraDiscordWebhook" };
            _worker.Start();
        }

        /// <summary>
        /// Each pass dequeues under the lock and then sends outside it, so Enqueue is not blocked
        /// during the HTTP call.
        /// </summary>
        private static void WorkerLoop()
        {
            while (true)
            {
                string content;
                lock (_lock)
                {
                    while (_queue.Count == 0)
                    {
                        // idle up to 30 s before shutting the thread down
                        if (!Monitor.Wait(_lock, 30000) && _queue.Count == 0)
                        {
                            _running = false;
                            return;
                        }
                    }
                    content = _queue.Dequeue();
                }

                try
                {
                    Send(content);
                }
                catch
                {
                    // swallow — never crash the game thread
                }

                Thread.Sleep(MinIntervalMs);
            }
        }

        private static void Send(string content)
        {
            // The URL is read again at send time, so a change to the config after enqueuing takes
            // effect. The https check is not repeated here.
            string url = Episode3Config.DiscordWebhookUrl?.Value;
            if (string.IsNullOrEmpty(url)) return;

            // guard: truncate to Discord's 2000-char limit
            if (content.Length > 1900) content = content.Substring(0, 1900) + "…";

            // An empty allowed_mentions.parse list tells Discord not to turn @everyone, role or
            // user mentions in the text into pings.
            string json = "{\"content\":\"" + JsonEscape(content) + "\",\"username\":\"Aurora\""
                        + ",\"allowed_mentions\":{\"parse\":[]}}";
            byte[] data = Encoding.UTF8.GetBytes(json);

            // TLS 1.2 — Unity's old Mono often defaults lower
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.UserAgent = "RenriVan-Webhook/1.0";
            req.Timeout = 15000;
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream())
                s.Write(data, 0, data.Length);

            try
            {
                // The response is disposed without its body being read. A non-success status
                // surfaces as a WebException.
                using (var rsp = (HttpWebResponse)req.GetResponse()) { }
            }
            catch (WebException ex)
            {
                // 429: give Discord time to free up before the
                // next message hits (we re-queue the failed one).
                if (ex.Response is HttpWebResponse hr && hr.StatusCode == (HttpStatusCode)429)
                {
                    int retryMs = 2000;
                    try
                    {
                        using (var s = hr.GetResponseStream())
                        using (var sr = new StreamReader(s))
                        {
                            string body = sr.ReadToEnd();
                            int ri = body.IndexOf("retry_after", StringComparison.OrdinalIgnoreCase);
                            if (ri >= 0)
                            {
                                var sb = new StringBuilder();
                                // Collects the first run of digits and dots after "retry_after".
                                // For a body of {"retry_after": 1.5}, this gives "1.5", which
                                // becomes 1500 + 250 = 1750 ms.
                                for (int i = ri; i < body.Length; i++)
                                {
                                    char c = body[i];
                                    if (char.IsDigit(c) || c == '.') sb.Append(c);
                                    else if (sb.Length > 0) break;
                                }
                                if (double.TryParse(sb.ToString(), System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out double sec))
                                    retryMs = (int)(sec * 1000) + 250;
                            }
                        }
                    }
                    catch { }
                    // The wait is capped at 10 s and runs on the worker thread. WorkerLoop still
                    // adds its MinIntervalMs sleep afterwards.
                    Thread.Sleep(Math.Min(retryMs, 10000));

                    lock (_lock)
                        if (_queue.Count < MaxQueue) _queue.Enqueue(content);
                }
            }
        }

        private static string JsonEscape(string s)
        {
            var sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n");  break;
                    // Carriage returns are dropped, so "a\r\nb" is sent as the escaped text
                    // "a\nb".
                    case '\r': break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
