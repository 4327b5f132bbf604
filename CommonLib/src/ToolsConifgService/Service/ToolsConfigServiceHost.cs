/*
 * Describes one config-service host by its type and host name, both read from JSON through the
 * data contract. From them it derives the root path, base URL, TLS protocols and the client that
 * builds request URLs. RootPath reads ToolsConfigServiceProxy.ToolName on every access, so BaseUrl
 * follows any later change to the tool name.
 */
using System.Net;
using System.Runtime.Serialization;
using CommonLib.ToolsConifgService.Client;

namespace CommonLib.ToolsConifgService.Service
{
    /// <summary>
    /// Define the Service source, it diffs by service provider(e.g. Azure Function App, symbol application server), server address and how to client request the resource. 
    /// </summary>
    [DataContract]
    public class ToolsConfigServiceHost
    {
        internal const string FunctionApp_Production_HostName = "config-service.example";
        internal const string CtxSymServer_HostName = "symbol-server.example";
        /// <summary>
        /// Created by Client on first use and kept.
        /// </summary>
        private ToolsConfigServiceClient client = null;
        
        [DataMember]
        internal ToolsConfigServiceType HostType { get; set; }

        [DataMember]
        internal string HostName { get; set; }

        internal string RootPath
        {
            get
            {
                // On CtxSymServer some tool names map to named folders and all others go under
                // /supportabilitytools/. For example "CdfControl" gives "/tmfs" and "MyTool" gives
                // "/supportabilitytools/mytool".
                if (HostType==ToolsConfigServiceType.CtxSymServer)
                {
                    switch (ToolsConfigServiceProxy.ToolName.ToUpperInvariant())
                    {
                        case "RECEIVERDIAG":
                        case "CDFCONTROL":
                        case "HEALTHASSISTANT":
                            return "/tmfs";
                        case "LTSRASSISTANT":
                            return "/ltsrassistant";
                        case "SUPPORTABILITYPACK":
                            return "/supportabilitypack";
                        case "CITRIXOPTIMIZER":
                        case "MSILOGANALYZER":
                        default:
                            return "/supportabilitytools/" + ToolsConfigServiceProxy.ToolName.ToLowerInvariant();
                    }
                }
                // Other host types use the lower-cased tool name alone, e.g. "/mytool".
                return "/"+ToolsConfigServiceProxy.ToolName.ToLowerInvariant();
            }
        }
        internal string BaseUrl => string.Format("https://{0}{1}", HostName, RootPath);

        internal SecurityProtocolType SecurityProtocol
        {
            get
            {
                // CtxSymServer hosts allow TLS 1.0 to 1.2, and all other hosts allow only TLS 1.2.
                if (HostType == ToolsConfigServiceType.CtxSymServer)
                    return SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;

                return SecurityProtocolType.Tls12;
            }
        }
        internal ToolsConfigServiceClient Client
        {
            get
            {
                // The client type is chosen from HostType at first access and not rechecked, so a
                // later HostType change keeps the old client.
                if (client == null)
                {
                    if (HostType == ToolsConfigServiceType.CtxSymServer)
                        client = new CtxSymServerClient(this);
                    else
                        client = new FunctionAppClient(this);
                }
                return client;
            }
        }
    }
}
