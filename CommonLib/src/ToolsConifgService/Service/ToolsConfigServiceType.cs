namespace CommonLib.ToolsConifgService.Service
{
    /// <summary>
    /// Indicate the type of Host
    /// </summary>
    internal enum ToolsConfigServiceType
    {
        /// <summary>
        /// Function App host
        /// </summary>
        FunctionApp, 

        /// <summary>
        /// Symbol application server host
        /// </summary>
        CtxSymServer
    }
}
