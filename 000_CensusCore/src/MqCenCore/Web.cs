using System.Web;

namespace MqCenCore
{
    public class WebLogon
    {
        public enum LogonTypes { NewPage = 1 }
    }

    /// <summary>
    /// A view that a request names in its query string.
    /// </summary>
    public class WebView
    {
        public WebView(string name)
        {
        }
    }

    public class WebViewURL
    {
        private const string QS_VIEW = "View";
        private readonly string _viewName;

        public WebViewURL(HttpRequestBase request)
        {
            _viewName = request?.QueryString[QS_VIEW];
        }

        /// <summary>
        /// The view named by the request's query string, or null when it names none.
        /// </summary>
        public WebView GetView(MqCensusSessionCore session)
        {
            return string.IsNullOrEmpty(_viewName) ? null : new WebView(_viewName);
        }

        public string BuildQSLinkToView(string logonQueryString)
        {
            return logonQueryString + QS_VIEW + "=" + MqCenUtils.URLEncode(_viewName) + "&";
        }
    }
}
