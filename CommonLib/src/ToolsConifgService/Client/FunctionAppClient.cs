/*
 * Builds request URLs for FunctionApp hosts as base URL, slash, then path; a path that starts with
 * a slash gives a double slash.
 */
using CommonLib.ToolsConifgService.Service;

namespace CommonLib.ToolsConifgService.Client
{
    internal class FunctionAppClient : ToolsConfigServiceClient
    {
        internal FunctionAppClient(ToolsConfigServiceHost host): base(host)
        {

        }

        protected override string getConfigUrl(string path)
        {
            return serviceHost.BaseUrl+"/"+path;
        }
    }
}
