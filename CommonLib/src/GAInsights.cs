/*
 * Builds Google Analytics hits as form-encoded bodies and posts them, either one at a time with
 * retries or queued and sent in batches. One shared instance, made by GetGAInsights from the first
 * call's arguments, holds the tracking id, a hashed client id and the app name and version that
 * begin every body. GetEventDictionary builds the parameters and GetRawBodyData turns them into a
 * body. TrackEvent and SendDataPoint post that body to the single-hit endpoint, while PushEvent
 * queues it and SendPushedEvent flushes the queue to the batch endpoint. The queue is only read or
 * changed under a lock on the instance, and HttpPost is the one place that does network I/O.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace CommonLib
{
    /// <summary>
    /// Google Analytics API
    /// </summary>
    public class GAInsights
    {
        /// <summary>
        /// Single-hit endpoint, used only by TrackEvent.
        /// </summary>
        private static readonly string gaAddress = "https://www.google-analytics.com/collect";
        /// <summary>
        /// Batch endpoint; a batch body is several hit bodies, each followed by a newline.
        /// </summary>
        private static readonly string gaBatchAddress = "https://www.google-analytics.com/batch";
        /// <summary>
        /// Per-hit size limit in characters, checked only by PushEvent; TrackEvent posts any
        /// length.
        /// </summary>
        private static readonly int MAX_SIZE_OF_SINGLE_PAYLOAD = 8192;
        /// <summary>
        /// Limit for a whole batch body, counting the newline after each hit; a hit that would
        /// cross it waits for the next batch.
        /// </summary>
        private static readonly int MAX_SIZE_OF_ALL_PAYLOAD = 16384;
        /// <summary>
        /// Most hits in one batch post, and also the queue length at which PushEvent sends on its
        /// own.
        /// </summary>
        private static readonly int MAX_BATCH_COUNT = 20; 

        public enum HitType
        {
            PageView,
            ScreenView,
            Event,
            Transaction,
            Item,
            Social,
            Exception,
            Timing
        }

        /// <summary>
        /// Sent as v; it comes from the constructor's version argument, 1 by default.
        /// </summary>
        private string v;
        private string tid;
        /// <summary>
        /// Sent as cid; set once in the constructor from the virtual GetClientId, so an override
        /// runs before a subclass constructor body.
        /// </summary>
        private string cid;
        private string appName;
        private string appVersion;

        private static GAInsights mGA;
        private static readonly object mGALock = new object();
        /// <summary>
        /// Only the first call's arguments are used; later calls return the same instance whatever
        /// they pass. The check is locked, so two first calls at once share one instance.
        /// </summary>
        public static GAInsights GetGAInsights(string trackId, string appName, string appVersion, int version = 1)
        {
            lock (mGALock)
            {
                if (mGA == null)
                {
                    mGA = new GAInsights(trackId, appName, appVersion, version);
                }
            }
            return mGA;
        }

        /// <summary>
        /// Queued hit bodies, oldest first; sends always take from the front, so hits go out in
        /// push order.
        /// </summary>
        List<string> batchBody = new List<string>();
        internal GAInsights(string trackId, string appName, string appVersion, int version)
        {
            // A null trackId throws NullReferenceException here, so the shared instance is never
            // set.
            this.tid = trackId.Trim();
            this.cid = GetClientId();
            this.appName = appName;
            this.appVersion = appVersion;
            this.v = version.ToString();
        }

        /// <summary>
        /// By default, the body of data will contain t (hit type), ec (event category), and ea (event action), and the ones that are null will be skipped. Users can also add more by calling AddDatapoint
        /// </summary>
        /// <param name="eventCategory"></param>
        /// <param name="eventAction"></param>
        /// <param name="eventLabel"></param>
        /// <param name="eventValue"></param>
        public IDictionary<string, string> GetEventDictionary(string eventCategory, string eventAction, string eventLabel = null, string eventValue = null)
        {
            // Returns null rather than throwing when category or action is blank; passing that
            // null on to PushEvent or TrackEvent then fails in GetRawBodyData.
            if (eventCategory == null || eventCategory.Trim().Length <= 0 || eventAction == null || eventAction.Trim().Length <= 0)
                return null;

            IDictionary<string, string> kv = new Dictionary<string, string>();

            kv["t"] = GAInsights.HitType.Event.ToString().ToLower();
            kv["ec"] = eventCategory.Trim();
            kv["ea"] = eventAction.Trim();
            if (eventLabel != null && eventLabel.Trim().Length > 0) kv["el"] = eventLabel.Trim();
            if (eventValue != null && eventValue.Trim().Length > 0) kv["ev"] = eventValue.Trim();
            // Taken from the current UI culture and the current region, e.g. "en-US" and "US".
            kv["ul"] = CultureInfo.CurrentUICulture.Name;
            kv["geoid"] = RegionInfo.CurrentRegion.TwoLetterISORegionName;

            return kv;
        }

        public void PushEvent(IDictionary<string, string> datapoints)
        {
            // Throws for invalid datapoints before anything is queued.
            string data = GetRawBodyData(datapoints);
            string aggregatedData = "";
            // The encoded data is ASCII, so its character count is its size in bytes.
            if (data.Count() > MAX_SIZE_OF_SINGLE_PAYLOAD)
                throw new ArgumentException("No single hit payload can be greater than 8K bytes.");

            lock (this)
            {
                batchBody.Add(data);

                // Example: the 20th queued hit triggers a send. With 1000-character hits each adds
                // 1001, so 16 fit (16016) and the 17th would make 17017, giving i = 16 and leaving
                // 4 queued.
                if (batchBody.Count() >= MAX_BATCH_COUNT)
                {
                    int i = 0;
                    foreach (string d in batchBody)
                    {
                        data = aggregatedData + d + "\n";
                        if (data.Count() > MAX_SIZE_OF_ALL_PAYLOAD)
                        {
                            break;
                        }
                        i += 1;
                        aggregatedData = data;
                        if (i >= MAX_BATCH_COUNT)
                            break;
                    }

                    try
                    {
                        // Sent hits are removed only on OK; otherwise they stay queued, and the
                        // next PushEvent (count still at least 20) tries again.
                        if (HttpPost(gaBatchAddress, aggregatedData) == HttpStatusCode.OK)
                            batchBody.RemoveRange(0, i);
                        return;
                    }
                    catch (Exception ex)
                    {
                        (ex as WebException)?.Response?.Close();
                        // Network errors are swallowed, so PushEvent never reports a failed send.
                        return;
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Returns an empty string on success, otherwise the last exception message. A non-OK
        /// status without an exception leaves the message empty, and with retry at zero or below no
        /// attempt is made.
        /// </summary>
        public string SendPushedEvent(int retry = 3)
        {
            string error = string.Empty;
            for (int i = 0; i < retry; ++i)
            {
                try
                {
                    if (SendBatchBody() == HttpStatusCode.OK)
                        return string.Empty;
                }
                catch (WebException webex)
                {
                    error = webex.Message;
                    webex.Response?.Close();
                    // ProtocolError means the server replied with an error status, so retrying
                    // stops; timeouts and connection failures are retried.
                    if (webex.Status == WebExceptionStatus.ProtocolError)
                        break;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    break;
                }
            }

            lock (this)
            {
                // The queue is emptied whatever the outcome, so hits not sent by now are dropped.
                batchBody.Clear();
            }

            return error;
        }

        /// <summary>
        /// Posts the queue in chunks until it is empty or a post is not OK, removing each chunk
        /// only after its OK, so a retry resends only what is left. Exceptions from HttpPost pass
        /// to the caller.
        /// </summary>
        private HttpStatusCode SendBatchBody()
        {
            HttpStatusCode statusCode = HttpStatusCode.OK;
            lock (this)
            {
                // Each queued hit is at most 8192 characters, so the first always fits (8193 <=
                // 16384), i is at least 1, and the loop always shrinks the queue.
                while (batchBody.Count() > 0)
                {
                    int i = 0;
                    string extendedData = "";
                    string aggregatedData = "";
                    foreach (string d in batchBody)
                    {
                        extendedData = aggregatedData + d + "\n";
                        if (extendedData.Count() > MAX_SIZE_OF_ALL_PAYLOAD)
                        {
                            break;
                        }
                        i += 1;
                        aggregatedData = extendedData;
                        if (i >= MAX_BATCH_COUNT)
                            break;
                    }

                    statusCode = HttpPost(gaBatchAddress, aggregatedData);
                    if (statusCode != HttpStatusCode.OK)
                        break;
                    batchBody.RemoveRange(0, i);
                }
            }
            // Also OK when the queue was already empty.
            return statusCode;
        }

        /// <summary>
        /// Track event
        /// </summary>
        /// <param name="datapoints">Required. The event datapoints, containing at least t, ec and ea.</param>
        /// <param name="timeout">Optional. The request timeout in milliseconds.</param>
        /// <returns></returns>
        public HttpStatusCode TrackEvent(IDictionary<string, string> datapoints, int timeout = 10000)
        {
            // No size check and no queue; exceptions from HttpPost reach the caller.
            return HttpPost(gaAddress, GetRawBodyData(datapoints), timeout);
        }

        private string GetRawBodyData(IDictionary<string, string> datapoints)
        {
            if (datapoints == null || !datapoints.ContainsKey("t") || !datapoints.ContainsKey("ec") || !datapoints.ContainsKey("ea"))
                throw new ArgumentException("Doesn't contains all of the required parameters");

            // Values are form-encoded (UTF-8), so spaces, plus and percent signs and non-ASCII text
            // arrive as sent. Names and values holding & or = are still refused below.
            string data = string.Format("v={0}&tid={1}&cid={2}&an={3}&av={4}", v, tid, cid, WebUtility.UrlEncode(appName), WebUtility.UrlEncode(appVersion));
            
            // Keys go in as they are and values are URL-encoded in dictionary order, e.g. ec =
            // "App Start" adds "&ec=App+Start".
            foreach(var item in datapoints)
            {
                if ((item.Key + item.Value).Contains("&") || (item.Key + item.Value).Contains("="))
                    throw new ArgumentException("Datapoint name and datapoint value can't contain & and =");
                data += "&" + item.Key + "=" + WebUtility.UrlEncode(item.Value);
            }
            return data;
        }

        /// <summary>
        /// Internal and virtual, so the network call can be replaced. Non-2xx replies surface as a
        /// WebException from GetResponse rather than as a returned status, and a timeout at or
        /// below zero keeps the request's default.
        /// </summary>
        internal virtual HttpStatusCode HttpPost(string address, string data, int timeout = 10000)
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(new Uri(address));
            request.Method = "POST";
            if (timeout > 0)
                request.Timeout = timeout;
            using (Stream stream = request.GetRequestStream())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(data);
                stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            HttpStatusCode statusCode = response.StatusCode;
            // Closing the response frees its connection for later requests.
            response.Close();
            return statusCode;
        }

        /// <summary>
        /// The client_id is by default the SHA-256 hash of the current Windows login name.
        /// This method can be replaced by other method.
        /// </summary>
        /// <returns></returns>
        public virtual string GetClientId()
        {
            // WindowsIdentity ties this to Windows; only the hash of the login name is sent.
            return sha256_hash(WindowsIdentity.GetCurrent().Name);
        }

        private string sha256_hash(string value)
        {
            using (SHA256 hash = SHA256.Create())
            {
                // Two lowercase hex digits per byte of the 32-byte digest gives 64 characters.
                return string.Concat(hash
                .ComputeHash(Encoding.UTF8.GetBytes(value))
                .Select(item => item.ToString("x2")));
            }
        }

        /// <summary>
        /// Same retry and error rules as SendPushedEvent, but posts one hit directly and touches no
        /// queue.
        /// </summary>
        public string SendDataPoint(IDictionary<string, string> kv, int retry = 3)
        {
            string error = string.Empty;
            for (int i = 0; i < retry; ++i)
            {
                try
                {
                    if (TrackEvent(kv) == HttpStatusCode.OK)
                        return string.Empty;
                }
                catch (WebException webex)
                {
                    error = webex.Message;
                    webex.Response?.Close();
                    if (webex.Status == WebExceptionStatus.ProtocolError)
                        break;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    break;
                }
            }
            return error;
        }
    }
}
