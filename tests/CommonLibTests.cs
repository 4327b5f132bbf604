/*
 * Tests three CommonLib helpers with the network replaced. ToolsConfigServiceProxy is driven
 * through its swappable GetWebContent delegate and its static hosts, GAInsights through a subclass
 * that overrides HttpPost and records each post, and HttpUtility.GetWebContent against a local
 * HttpListener. The proxy tests change static state (the fetch delegate, ActiveHost, ToolName and
 * the type initializer), so each one restores it in a finally block and later tests start from the
 * primary host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.ToolsConifgService;
using CommonLib.ToolsConifgService.Client;
using CommonLib.ToolsConifgService.Service;
using Xunit;

namespace CDFControl.Tests
{
    public class ToolsConfigServiceTests
    {
        /// <summary>
        /// Runs the action with GetWebContent answering from fetch, then restores the real fetch,
        /// the active host and the tool name.
        /// </summary>
        private static void WithFetch(ToolsConfigServiceClient.Delegate_GetWebContent fetch, Action action)
        {
            var saved = ToolsConfigServiceClient.GetWebContent;
            ToolsConfigServiceClient.GetWebContent = fetch;
            try
            {
                action();
            }
            finally
            {
                ToolsConfigServiceClient.GetWebContent = saved;
                // A fallback leaves ActiveHost on the backup, so it is put back here for the next
                // test.
                ToolsConfigServiceProxy.ActiveHost = ToolsConfigServiceProxy.PrimaryHost;
                ToolsConfigServiceProxy.ToolName = "";
            }
        }

        [Fact]
        public void GetTextConfigFallsBackToTheBackupOnlyOnServerFailure()
        {
            int primaryStatus = 0;
            var urls = new List<string>();
            // The fake primary answers with primaryStatus and the text primary, and gives an error
            // text only for status 0; any other URL is the backup and always answers 200.
            WithFetch((string url, out string text, out string error) =>
            {
                urls.Add(url);
                bool primary = url.Contains(ToolsConfigServiceProxy.PrimaryHost.HostName);
                text = primary ? "primary" : "backup";
                error = primary && primaryStatus == 0 ? "unreachable" : "";
                return primary ? primaryStatus : 200;
            }, () =>
            {
                // Status 0 (no answer), 500 and 503 count as server failures: the call is repeated
                // on the backup, the primary's answer is kept in PreviousResult, and ActiveHost
                // moves to the backup.
                foreach (int status in new[] { 0, 500, 503 })
                {
                    // Reset on every pass, because the previous pass left ActiveHost on the
                    // backup.
                    ToolsConfigServiceProxy.ActiveHost = ToolsConfigServiceProxy.PrimaryHost;
                    primaryStatus = status;
                    ToolsConifgResult res = ToolsConfigServiceProxy.GetTextConfig("a.xml");
                    Assert.Equal("backup", res.StringContent);
                    Assert.True(res.Success);
                    Assert.Equal(status, res.PreviousResult.HttpStatusCode);
                    Assert.Equal("primary", res.PreviousResult.StringContent);
                    Assert.Equal(status == 0 ? "unreachable" : "", res.PreviousResult.ErrorString);
                    Assert.Same(ToolsConfigServiceProxy.BackupHost, ToolsConfigServiceProxy.ActiveHost);
                }

                // 200, 304 and 404 are not server failures, so the primary's answer is returned as
                // it is, even the 404.
                foreach (int status in new[] { 200, 304, 404 })
                {
                    ToolsConfigServiceProxy.ActiveHost = ToolsConfigServiceProxy.PrimaryHost;
                    primaryStatus = status;
                    urls.Clear();
                    ToolsConifgResult res = ToolsConfigServiceProxy.GetTextConfig("a.xml");
                    Assert.Equal(status, res.HttpStatusCode);
                    Assert.Equal("primary", res.StringContent);
                    Assert.Null(res.PreviousResult);
                    // Exactly one fetch shows that the backup was never tried.
                    Assert.Single(urls);
                }
            });

            // A fetch that throws does not reach the caller; it becomes a failed result carrying
            // the exception message and status 0.
            WithFetch((string url, out string text, out string error) => throw new InvalidOperationException("broken"), () =>
            {
                ToolsConifgResult res = ToolsConfigServiceProxy.GetTextConfig("a.xml");
                Assert.False(res.Success);
                Assert.Equal("broken", res.ErrorString);
                Assert.Equal(0, res.HttpStatusCode);
            });
        }

        [Fact]
        public void HostsComeFromTheJsonBesideTheAssemblyWhileAnotherProgramReadsIt()
        {
            // The host list is read from a file named after the proxy's assembly with a .json
            // extension.
            string json = Path.ChangeExtension(typeof(ToolsConfigServiceProxy).Assembly.Location, "json");
            File.WriteAllText(json, "[{\"HostName\":\"primary.test\",\"HostType\":0},{\"HostName\":\"backup.test\",\"HostType\":1}]");
            try
            {
                // Opening the file with FileShare.Read stands for another program reading it; the
                // initializer must still be able to read the file while that handle is open.
                using (new FileStream(json, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Invoking the type initializer again rebuilds the static hosts from the file
                    // that is there now.
                    typeof(ToolsConfigServiceProxy).TypeInitializer.Invoke(null, null);
                }
                Assert.Equal("primary.test", ToolsConfigServiceProxy.PrimaryHost.HostName);
                Assert.Same(ToolsConfigServiceProxy.PrimaryHost, ToolsConfigServiceProxy.ActiveHost);
                Assert.Equal("backup.test", ToolsConfigServiceProxy.BackupHost.HostName);
                // HostType 1 in the JSON maps to CtxSymServer.
                Assert.Equal(ToolsConfigServiceType.CtxSymServer, ToolsConfigServiceProxy.BackupHost.HostType);
            }
            finally
            {
                File.Delete(json);
                // The initializer runs again after the delete, so later tests see the hosts that
                // exist without this file.
                typeof(ToolsConfigServiceProxy).TypeInitializer.Invoke(null, null);
            }
        }

        [Fact]
        public void RequestUrlFollowsHostTypeAndToolName()
        {
            WithFetch((string url, out string text, out string error) =>
            {
                text = error = "";
                return 200;
            }, () =>
            {
                // Sets the static ToolName, builds a host with its own client and returns the URL
                // that the client records in its result.
                string Url(ToolsConfigServiceType type, string tool, string path)
                {
                    ToolsConfigServiceProxy.ToolName = tool;
                    var host = new ToolsConfigServiceHost { HostName = "host", HostType = type };
                    return host.Client.GetConifgResult(path).Url;
                }

                // FunctionApp puts the lowercased tool name before the path exactly as given, so a
                // leading slash on the path leaves two slashes.
                Assert.Equal("https://host/mytool/a.xml", Url(ToolsConfigServiceType.FunctionApp, "MyTool", "a.xml"));
                Assert.Equal("https://host/mytool//a.xml", Url(ToolsConfigServiceType.FunctionApp, "MyTool", "/a.xml"));
                // CtxSymServer sends CDFControl and ReceiverDiag to tmfs, LTSRAssistant and
                // SupportabilityPack to their own lowercased folders, and any other tool under
                // supportabilitytools; a leading slash on the path does not add a second slash.
                Assert.Equal("https://host/tmfs/a.xml", Url(ToolsConfigServiceType.CtxSymServer, "CDFControl", "a.xml"));
                Assert.Equal("https://host/tmfs/a.xml", Url(ToolsConfigServiceType.CtxSymServer, "ReceiverDiag", "/a.xml"));
                Assert.Equal("https://host/ltsrassistant/a.xml", Url(ToolsConfigServiceType.CtxSymServer, "LTSRAssistant", "a.xml"));
                Assert.Equal("https://host/supportabilitypack/a.xml", Url(ToolsConfigServiceType.CtxSymServer, "SupportabilityPack", "a.xml"));
                Assert.Equal("https://host/supportabilitytools/mytool/a.xml", Url(ToolsConfigServiceType.CtxSymServer, "MyTool", "a.xml"));
            });
        }
    }

    public class GAInsightsTests
    {
        /// <summary>
        /// Records every post and answers with Answer instead of calling the web.
        /// </summary>
        private class FakeGA : GAInsights
        {
            /// <summary>
            /// Each entry is the address, a space and the body, so a batch body of n hits has n
            /// newlines.
            /// </summary>
            public readonly List<string> Posts = new List<string>();
            public Func<HttpStatusCode> Answer = () => HttpStatusCode.OK;

            /// <summary>
            /// The tracking id is passed with spaces around it; the tid value in the posts shows it
            /// trimmed.
            /// </summary>
            public FakeGA() : base(" UA-1 ", "app", "1.0", 1)
            {
            }

            internal override HttpStatusCode HttpPost(string address, string data, int timeout = 10000)
            {
                Posts.Add(address + " " + data);
                return Answer();
            }

            /// <summary>
            /// The number of hits in each post.
            /// </summary>
            public int[] HitCounts => Posts.Select(p => p.Split('\n').Length - 1).ToArray();
        }

        /// <summary>
        /// A minimal event hit that differs only in its label.
        /// </summary>
        private static IDictionary<string, string> Hit(string label = "l")
        {
            return new Dictionary<string, string> { ["t"] = "event", ["ec"] = "c", ["ea"] = "a", ["el"] = label };
        }

        [Fact]
        public void EventDictionaryNeedsCategoryAndAction()
        {
            var ga = new FakeGA();
            // Category and action are trimmed, and the whitespace-only value adds no ev key; ul
            // and geoid are always added.
            IDictionary<string, string> kv = ga.GetEventDictionary(" Cat ", "Act", "Label", " ");
            Assert.Equal("event", kv["t"]);
            Assert.Equal("Cat", kv["ec"]);
            Assert.Equal("Act", kv["ea"]);
            Assert.Equal("Label", kv["el"]);
            Assert.False(kv.ContainsKey("ev"));
            Assert.True(kv.ContainsKey("ul") && kv.ContainsKey("geoid"));

            // A blank category or a null action gives null instead of a dictionary.
            Assert.Null(ga.GetEventDictionary(" ", "Act"));
            Assert.Null(ga.GetEventDictionary("Cat", null));
        }

        [Fact]
        public void SendDataPointRetriesAndRefusesAmpersandOrEquals()
        {
            var ga = new FakeGA();
            // An empty string means the post succeeded; the single-hit endpoint receives v, tid
            // and cid first, then an and av, then the hit's own fields.
            Assert.Equal("", ga.SendDataPoint(Hit()));
            Assert.StartsWith("https://www.google-analytics.com/collect v=1&tid=UA-1&cid=", ga.Posts[0]);
            Assert.EndsWith("&an=app&av=1.0&t=event&ec=c&ea=a&el=l", ga.Posts[0]);
            // Values are form-encoded.
            Assert.Equal("", ga.SendDataPoint(Hit("a b+c%\u00e9")));
            // Worked example: space becomes +, + becomes %2B, % becomes %25, and é becomes its
            // UTF-8 bytes %C3%A9.
            Assert.EndsWith("&el=a+b%2Bc%25%C3%A9", ga.Posts[1]);

            ga.Posts.Clear();
            // A timeout is retried, giving three posts in all, and the last message is returned.
            ga.Answer = () => throw new WebException("timed out", WebExceptionStatus.Timeout);
            Assert.Equal("timed out", ga.SendDataPoint(Hit()));
            Assert.Equal(3, ga.Posts.Count);
            // A protocol error is not retried, so only one more post is made.
            ga.Answer = () => throw new WebException("forbidden", WebExceptionStatus.ProtocolError);
            Assert.Equal("forbidden", ga.SendDataPoint(Hit()));
            Assert.Equal(4, ga.Posts.Count);

            // PushEvent throws when a value holds & or =, while SendDataPoint returns a message
            // naming them, and neither posts anything, as the unchanged count shows.
            Assert.Throws<ArgumentException>(() => ga.PushEvent(Hit("a&b")));
            Assert.Throws<ArgumentException>(() => ga.PushEvent(Hit("a=b")));
            Assert.Contains("& and =", ga.SendDataPoint(Hit("a=b")));
            Assert.Equal(4, ga.Posts.Count);
        }

        [Fact]
        public void PushEventPostsTwentyHitsAndKeepsThemWhenThePostFails()
        {
            var ga = new FakeGA();
            // Nineteen hits stay queued; the twentieth push triggers the first batch post.
            for (int i = 0; i < 19; i++)
                ga.PushEvent(Hit());
            Assert.Empty(ga.Posts);

            // A 500 answer and a thrown WebException both fail the post but keep the hits, so
            // after these two pushes 21 hits are queued and two posts of 20 were tried.
            ga.Answer = () => HttpStatusCode.InternalServerError;
            ga.PushEvent(Hit());
            ga.Answer = () => throw new WebException("down");
            ga.PushEvent(Hit());
            Assert.Equal(new[] { 20, 20 }, ga.HitCounts);
            // Pushed hits go to the batch endpoint, not to the single-hit one.
            Assert.StartsWith("https://www.google-analytics.com/batch ", ga.Posts[0]);

            ga.Answer = () => HttpStatusCode.OK;
            // The 22nd hit triggers a post of the first 20, which succeeds and leaves 2; the 23rd
            // leaves 3, too few to post.
            ga.PushEvent(Hit());
            ga.PushEvent(Hit());
            Assert.Equal(new[] { 20, 20, 20 }, ga.HitCounts);

            ga.Posts.Clear();
            Assert.Equal("", ga.SendPushedEvent());
            // SendPushedEvent sends whatever is left, here the last 3, even though it is under 20.
            Assert.Equal(new[] { 3 }, ga.HitCounts);
        }

        [Fact]
        public void SendPushedEventDrainsTheQueueInChunks()
        {
            var ga = new FakeGA();
            ga.Answer = () => HttpStatusCode.InternalServerError;
            // Every post fails here, so all 45 hits stay queued in order, followed by the 3 large
            // ones, 48 in all.
            for (int i = 0; i < 45; i++)
                ga.PushEvent(Hit());
            string big = new string('x', 6000);
            for (int i = 0; i < 3; i++)
                ga.PushEvent(Hit(big));

            ga.Posts.Clear();
            ga.Answer = () => HttpStatusCode.OK;
            Assert.Equal("", ga.SendPushedEvent());
            // 20 hits at most per post, and no post over 16384 characters.
            Assert.Equal(new[] { 20, 20, 7, 1 }, ga.HitCounts);

            // Every try failing: the last error comes back and the queue is dropped.
            ga.PushEvent(Hit());
            ga.Posts.Clear();
            ga.Answer = () => throw new WebException("down", WebExceptionStatus.ConnectFailure);
            Assert.Equal("down", ga.SendPushedEvent());
            // Three posts: the one queued hit, tried three times because the connection failed.
            Assert.Equal(3, ga.Posts.Count);
            ga.Answer = () => HttpStatusCode.OK;
            Assert.Equal("", ga.SendPushedEvent());
            // No new post, since the failed queue was dropped.
            Assert.Equal(3, ga.Posts.Count);
        }
    }

    public class HttpUtilityTests
    {
        [Fact]
        public async Task GetWebContentReturnsStatusAndText()
        {
            // Binding to port 0 lets the system choose a free port, which is released again for
            // HttpListener to take.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string root = "http://127.0.0.1:" + port + "/";

            var listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Start();
            Task server = Task.Run(() =>
            {
                // The server answers exactly three requests, each with the UTF-8 body café; only
                // /missing gets 404.
                for (int i = 0; i < 3; i++)
                {
                    HttpListenerContext ctx = listener.GetContext();
                    string path = ctx.Request.Url.AbsolutePath;
                    ctx.Response.StatusCode = path == "/missing" ? 404 : 200;
                    ctx.Response.ContentType = path == "/a.xml" ? "application/xml" : "text/plain";
                    byte[] body = Encoding.UTF8.GetBytes("caf\u00e9");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            try
            {
                // UTF-8 only for XML; other text is read as ASCII.
                Assert.Equal(200, HttpUtility.GetWebContent(root + "a.xml", out string text, out string error));
                Assert.Equal("caf\u00e9", text);
                Assert.Equal("", error);
                Assert.Equal(200, HttpUtility.GetWebContent(root + "a.txt", out text, out error));
                // Worked example: ASCII decoding turns the two UTF-8 bytes of é into two question
                // marks.
                Assert.Equal("caf??", text);

                // A non-success status gives 0 and empty text, with the status code put into the
                // error text.
                Assert.Equal(0, HttpUtility.GetWebContent(root + "missing", out text, out error));
                Assert.Equal("", text);
                Assert.Contains("404", error);
                // Awaiting the server proves all three requests reached it before the listener
                // closes.
                await server;
            }
            finally
            {
                listener.Close();
            }

            // With the listener closed the connection fails: status 0, empty text and a non-empty
            // error.
            Assert.Equal(0, HttpUtility.GetWebContent(root + "a.xml", out string none, out string refused));
            Assert.Equal("", none);
            Assert.NotEqual("", refused);
        }
    }
}
