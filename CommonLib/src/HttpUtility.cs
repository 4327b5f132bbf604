using System;
using System.IO;
using System.Net;
using System.Text;

namespace CommonLib
{
	/// <summary>
	/// Util class for http operatins
	/// </summary>
	public class HttpUtility
	{
		/// <summary>
		/// Get content as string from web url 
		/// </summary>
		/// <param name="url">web url</param>
		/// <param name="text">content as string</param>
		/// <param name="errorString">execption message</param>
		public static int GetWebContent(string url, out string text, out string errorString)
		{
			// Returns the HTTP status, or 0 with an error message on any failure, including error
			// statuses thrown as WebException.
			errorString = "";
			try
			{
                HttpWebRequest http = (HttpWebRequest)HttpWebRequest.Create(url);
                http.Method = "GET";


                using (var response = http.GetResponse() as HttpWebResponse)
                {
                    Encoding encoding = Encoding.ASCII;
                    // UTF-8 is used for XML content types and for text declared as UTF-8; other text
                    // is read as ASCII. A missing Content-Type header throws and is reported as status 0.
                    if (response.Headers["Content-Type"].IndexOf("/xml")>0 || response.Headers["Content-Type"].IndexOf("utf-8", StringComparison.OrdinalIgnoreCase)>0) encoding = Encoding.UTF8;

                    using (StreamReader sr = new StreamReader(response.GetResponseStream(), encoding))
                    {
                        text = sr.ReadToEnd();
                        return (int)response.StatusCode;
                    }
                }

            }
            catch (Exception ex)
			{
				text = "";
				errorString = ex.Message;
				(ex as WebException)?.Response?.Close();
                return 0;
            }
		}

	}
}
