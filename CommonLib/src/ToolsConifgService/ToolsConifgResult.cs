using System;

namespace CommonLib.ToolsConifgService
{
    public class ToolsConifgResult
    {
        /// <summary>
        /// Get the client full request URL 
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Error string
        /// </summary>
        public string ErrorString { get; set; }

        /// <summary>
        /// Determine if the config file is successfully fetched. It's only decided by the error string.
        /// </summary>
        public bool Success => string.IsNullOrEmpty(ErrorString);

        /// <summary>
        /// HTTP status code
        /// </summary>
        public int HttpStatusCode { get; set; }

        /// <summary>
        /// Content of request
        /// </summary>
        public Object Content { get; set; }

        /// <summary>
        /// Get the string content 
        /// </summary>
        /// <returns> Return the Object Content as string or Empty string</returns>
        public string StringContent
        {
            get
            {
                if (Content != null)
                    return Content.ToString();
                return "";
            }
            // Setting StringContent replaces Content.
            set => Content = value;
        }

        /// <summary>
        /// The result of primary host when fallback is enalbed
        /// </summary>
        public ToolsConifgResult PreviousResult { get; internal set;}
    }
}
