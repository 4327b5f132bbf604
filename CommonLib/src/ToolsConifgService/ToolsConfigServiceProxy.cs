using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using CommonLib.ToolsConifgService.Service;

namespace CommonLib.ToolsConifgService
{
    public class ToolsConfigServiceProxy
    {
        internal static ToolsConfigServiceHost PrimaryHost;

        internal static ToolsConfigServiceHost BackupHost;

        internal static ToolsConfigServiceHost ActiveHost;

        /// <summary>
        /// It could be different under different context
        /// </summary>
        public static string ToolName;

        static ToolsConfigServiceProxy()
        {
            // Default hosts
            PrimaryHost = new ToolsConfigServiceHost { HostName = ToolsConfigServiceHost.FunctionApp_Production_HostName, HostType = ToolsConfigServiceType.FunctionApp };
            BackupHost = new ToolsConfigServiceHost { HostName = ToolsConfigServiceHost.CtxSymServer_HostName, HostType = ToolsConfigServiceType.CtxSymServer };

            ActiveHost = PrimaryHost;

            ToolName = "";

            // Load from the file, the configuration file must be located beside the assembly as [assemblyname].json
            var fileName = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Swaps the trailing "dll" or "exe" for "json", so the file beside the assembly is
            // read.
            fileName=fileName.Substring(0, fileName.Length-3) + "json";
            try
            {
                using (var stream = File.OpenRead(fileName))
                {
                    var hosts = (List<ToolsConfigServiceHost>)new DataContractJsonSerializer(typeof(List<ToolsConfigServiceHost>)).ReadObject(stream);
                    // The first entry replaces the primary host and the second replaces the
                    // backup; extra entries are ignored. A missing or invalid file leaves the
                    // defaults.
                    if (hosts.Count > 0)
                    {
                        PrimaryHost = hosts[0];
                        ActiveHost = PrimaryHost;
                    }

                    if (hosts.Count > 1)
                        BackupHost = hosts[1];
                }
            }
            catch (Exception){}  
        }


        /// <summary>
        /// Entry point to get configuration file
        /// </summary>
        /// <param name="path">The path of configuration file</param>
        /// <returns>The request result</returns>
        public static ToolsConifgResult GetTextConfig(string path)
        {
            var res = new ToolsConifgResult();
            try
            {
                res = ActiveHost.Client.GetConifgResult(path);

                // fallback only if failed due to server issue
                if (res.HttpStatusCode == 200 || res.HttpStatusCode == 304 || res.HttpStatusCode / 100 == 4) 
                    return res;

                // Swap the host
                ActiveHost = ActiveHost == PrimaryHost ? BackupHost : PrimaryHost;
                var retryResult = ActiveHost.Client.GetConifgResult(path);
                retryResult.PreviousResult = res;  // Add the primary result
                return retryResult;
            }
            catch (Exception e)
            {
                // If the first request threw, res is the empty result made above and gets the
                // message.
                res.ErrorString = e.Message;
                return res;
            }
        }
    }
}
