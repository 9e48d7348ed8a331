using System;
using System.Diagnostics;
using System.Security;

namespace Core.Code
{
    /// <summary>
    /// Singleton that builds URLs and opens them in the default handler.
    /// </summary>
    public class WebHelper
    {
        //constants
        public const int DEF_MAX_URL_LENGTH = 2000;
        public const string DEF_PARAM_USAGE_LOG = "t";

        //instance

        private static WebHelper _instance = new WebHelper();
        public static WebHelper Instance{get{return _instance;}}
        private WebHelper()
        {
        }

        //methods

        /// <summary>
        /// Adds param to the URL if: a. it has no question mark yet; b. it can be fit into URL length
        /// </summary>
        /// <param name="url">base URL</param>
        /// <param name="paramName">parameter name to add</param>
        /// <param name="paramValue">parameter value to add</param>
        /// <returns></returns>
        public string TryAddParam(string url, string paramName, string paramValue)
        {
            string result = url;

            // Escaping turns '&' into "&amp;" etc., and the replaces then change every '&' and
            // '?', so the value cannot split or start query parameters.
            paramValue = SecurityElement.Escape(paramValue); //escape symbols forbidden in the HTTP       
            paramValue = paramValue.Replace('&', '_');
            paramValue = paramValue.Replace('?', '_'); //these two symbols crash the Apache, anyway

            // Only url and value lengths are checked; the name and separator characters may push
            // the result slightly past the limit. Too long a value leaves the URL unchanged.
            if (url.Length + paramValue.Length < DEF_MAX_URL_LENGTH)
            {
                // The first parameter needs '?', later ones '&'.
                string format = (url.IndexOf('?') < 0) ? "{0}?{1}={2}" : "{0}&{1}={2}"; //whether this is the first param
                result = string.Format(format, url, paramName, paramValue);
            }
            return result;
        }

        /// <summary>
        /// Adds usage log
        /// </summary>
        /// <param name="url">base URL</param>
        /// <param name="writer">valid implementation of the UsageLogWriterBase</param>
        /// <returns></returns>
        public string TryAddUsageLogParam(string url, UsageLogWriterBase writer)
        {
            string result;

            string log = writer.GetActualUsageLog();
            if (string.IsNullOrEmpty(log))
            {
                result = url;
            }
            else
            {
                result = TryAddParam(url, DEF_PARAM_USAGE_LOG, log);
            }

            return result;
        }

        /// <summary>
        /// Adds usage log if URL belongs to the web site
        /// </summary>
        /// <param name="url">base URL</param>
        /// <param name="webSiteRootUrl">web site root URL</param>
        /// <param name="writer">valid implementation of the UsageLogWriterBase</param>
        public void OpenWebPage(string url, string webSiteRootUrl, UsageLogWriterBase writer)
        {
            // The log is added only for URLs under the site root, compared ignoring case.
            if (url.ToLower().StartsWith(webSiteRootUrl.ToLower()))
            {
                url = this.TryAddUsageLogParam(url, writer);
            }
            Process.Start(url);
            // The log is cleared after every open, even when it was not attached.
            writer.ClearUsageLog();
        }

    }
}
