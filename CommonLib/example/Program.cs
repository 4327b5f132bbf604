/*
 * Starts an HttpListener on a local port and serves it on a background task. Then calls three
 * CommonLib jobs in turn and prints each result to the console. The listener is started before the
 * page fetch, since that request targets Root.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.ToolsConifgService;

namespace CommonLibExample
{
    /// <summary>
    /// Runs CommonLib's jobs against a web server on 127.0.0.1: a page fetch, an analytics event
    /// dictionary and a configuration request to the hosts named in CommonLib.json.
    /// </summary>
    internal class Program
    {
        private const string Root = "http://127.0.0.1:8765/";

        private static void Main()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(Root);
            listener.Start();
            // Serve blocks in GetContent, so it runs on a pool thread while Main goes on.
            Task.Run(() => Serve(listener));

            int status = HttpUtility.GetWebContent(Root + "hello.txt", out string text, out string error);
            Console.WriteLine("GetWebContent: status {0}, text \"{1}\", error \"{2}\"", status, text, error);

            GAInsights ga = GAInsights.GetGAInsights("UA-00000000-1", "CommonLibExample", "1.0");
            foreach (var kv in ga.GetEventDictionary("Example", "Run", "CommonLib"))
                Console.WriteLine("GAInsights event: {0}={1}", kv.Key, kv.Value);

            ToolsConfigServiceProxy.ToolName = "CDFControl";
            ToolsConifgResult res = ToolsConfigServiceProxy.GetTextConfig("settings.xml");
            Print("GetTextConfig", res);
            // The primary host's result is printed only when the result carries one.
            if (res.PreviousResult != null)
                Print("  primary host", res.PreviousResult);

            // After Stop, IsListening is false, so Serve's loop does not go round again.
            listener.Stop();
        }

        /// <summary>
        /// Answers every request with a line naming its path, until the listener stops.
        /// </summary>
        private static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx = listener.GetContext();
                // For the fetch of hello.txt in Main, the body reads "Hello from /hello.txt".
                byte[] body = Encoding.ASCII.GetBytes("Hello from " + ctx.Request.Url.AbsolutePath);
                ctx.Response.ContentType = "text/plain";
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                // Close sends the response; without it the client would keep waiting for the body
                // to end.
                ctx.Response.Close();
            }
        }

        private static void Print(string title, ToolsConifgResult res)
        {
            Console.WriteLine("{0}: {1} -> status {2}, success {3}, content \"{4}\", error \"{5}\"",
                title, res.Url, res.HttpStatusCode, res.Success, res.StringContent, res.ErrorString);
        }
    }
}
