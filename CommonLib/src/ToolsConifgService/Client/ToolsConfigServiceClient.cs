/*
 * Base for per-host clients. GetConifgResult sets the TLS protocols from the host, asks the
 * subclass for the URL, and fetches it through the GetWebContent delegate, copying status, text
 * and error into the result.
 */
using System.Net;
using CommonLib.ToolsConifgService.Service;

namespace CommonLib.ToolsConifgService.Client
{
    public abstract class ToolsConfigServiceClient
    {
        public delegate int Delegate_GetWebContent(string url, out string text, out string errorString);
        /// <summary>
        /// Public and static, so assigning a different fetcher changes it for every client; the
        /// default returns 0 on failure.
        /// </summary>
        public static Delegate_GetWebContent GetWebContent = HttpUtility.GetWebContent;

        protected ToolsConfigServiceHost serviceHost;

        protected abstract string getConfigUrl(string path);

        internal ToolsConfigServiceClient(ToolsConfigServiceHost host)
        {
            serviceHost = host;

        }

        internal ToolsConifgResult GetConifgResult(string path)
        {
            // This setting is process-wide, so it also applies to every other request the process
            // makes.
            ServicePointManager.SecurityProtocol = serviceHost.SecurityProtocol;
            var res = new ToolsConifgResult();
            res.Url = getConfigUrl(path);
            res.HttpStatusCode=GetWebContent(res.Url, out string text, out string error);

            res.Content = text;
            res.ErrorString = error;
            return res;
        }
    }
}
