/*
 * Builds request URLs for CtxSymServer hosts by joining the base URL and path, adding a slash only
 * when the path lacks one, so "a.json" and "/a.json" give the same URL.
 */
using CommonLib.ToolsConifgService.Service;

namespace CommonLib.ToolsConifgService.Client
{
    internal class CtxSymServerClient : ToolsConfigServiceClient
    {
        internal CtxSymServerClient(ToolsConfigServiceHost host) : base(host)
        {

        }

        protected override string getConfigUrl(string path)
        {
            var url = serviceHost.BaseUrl;
            if (!path.StartsWith("/"))
                url += "/";
            url += path;
            return url;
        }
    }
}
