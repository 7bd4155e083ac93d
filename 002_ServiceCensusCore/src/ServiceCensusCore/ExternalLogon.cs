/*
 * Signs in a user who was authenticated elsewhere. The constructor opens a trusted census session
 * from the service logon file. SignIn checks that the user exists, or creates the user when the
 * SSO auto-create setting allows it, and then builds the query string the logon page reads. SignIn
 * closes the session itself, and the finalizer also calls CloseSession whenever the field is
 * non-null, so each instance serves one sign-in call.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Text;
using VNDBUtils;
using MqCenCore;
using System.Web.Http;
using System.Web;
using MqUtilsNET;
using Microsoft.Owin.Security;

namespace ServiceCensusCore
{
    public partial class ExternalLogon
    {
        public const string QS_IS_VALID_USER = "ValidUser";
        public const string QS_LOGON_TYPE = "LogonType";
        public const string QS_USER_NAME = "UserName";

        private HttpRequestBase _request;

        public ExternalLogon(HttpRequestBase request)
        {
            this._request = request;
            _session = new MqCensusSessionCore();

            VNLogonInfoFile file = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

            this._session.OpenTrustedSession(file.User, file.CenSessionFile, "<trusted-session-token>");
        }

        /// <summary>
        /// Runs on garbage collection. Errors are logged because an exception escaping a finalizer
        /// would end the process.
        /// </summary>
        ~ExternalLogon()
        {
            try
            {
                if (this._session != null)
                {
                    this._session.CloseSession();
                }
            } catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        // Return HTTP Query String used to log the user into the application
        // return true if user successfully logged on
        // return false if user did not successfully logged on. Also retrun URL that
        // sends the user to the Census Log On page
        public bool SignIn(ExternalLogonInfo logonInfo, out string urlQryStrForLogon)
        {
            MqEventLog.LogInformation("ExternalLogon.SignIn, User name: " + logonInfo.UserName + ", Email: " + logonInfo.UserAccount.Email);

            bool userIsLoggedIn = false;
            // The default result for a failed sign-in is ValidUser=0&.
            urlQryStrForLogon = QS_IS_VALID_USER + "=" + 0 + "&";

            userIsLoggedIn = IsValidUser(logonInfo.UserName);
            if (!userIsLoggedIn)
            {
                // if someone pass a valid user and auto create user name is actived then use the user information to create a new user
                if (this._session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.SSOAutoCreateUser) == YesNo.Values.Yes)
                {
                    UserAccountManager uMgr = new UserAccountManager(this._session);
                    int userID = uMgr.CreateUser(logonInfo.UserAccount, true, UserAccountManager.ValidateConditions.EmailBlank);
                    // A positive returned ID counts as signed in; zero or below means creation
                    // failed.
                    userIsLoggedIn = userID > 0;
                }
            }

            if (userIsLoggedIn)
            {
                StringBuilder qs = new StringBuilder();
                // For user jdoe this yields LogonType=<NewPage value>&UserName=jdoe&ValidUser=1&,
                // with the name URL-encoded.
                qs.Append(QS_LOGON_TYPE + "=" + (int)WebLogon.LogonTypes.NewPage + "&");
                qs.Append(QS_USER_NAME + "=" + MqCenUtils.URLEncode(logonInfo.UserName) + "&");
                qs.Append(QS_IS_VALID_USER + "=" + 1 + "&");

                urlQryStrForLogon = qs.ToString();

                WebViewURL webViewURL = new WebViewURL(_request);
                WebView view = webViewURL.GetView(_session);

                // When the request resolves to a view, the query string is rewritten into a link
                // to that view.
                if (view != null)
                {
                    urlQryStrForLogon = webViewURL.BuildQSLinkToView(urlQryStrForLogon);
                }
            }

            MqEventLog.LogInformation("ExternalLogon.SignIn, ret:" + userIsLoggedIn + ", URL Query String For Logon: " + urlQryStrForLogon);

            // One sign-on per request: its session is not left open for the finalizer.
            this._session.CloseSession();
            return userIsLoggedIn;
        }

        // if user in authenticated return true, otherwise return false
        private bool IsValidUser(string userName)
        {
            bool isValidUser = false;
            int id = 0;
            try
            {
                // Any positive ID means the user exists. Lookup errors are logged and treated as
                // not found.
                id = UserAccount.GetUserID(userName, _session);
                if (id > 0)
                    isValidUser = true;

                MqEventLog.LogInformation("ExternalLogIn.IsValidUser, UserID is valid: " + isValidUser + ", UserID: " + id);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return isValidUser;
        }

        public static string GetDefaultLogonURL(HttpRequestBase request)
        {
            //Only if project is a child of the domain
            return "/" + request.Path.Split('/')[1] + "/logon.asp?";
        }
    }
}
