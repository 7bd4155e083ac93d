/*
 * Tests three service parts against one Census, created per test and disposed by xUnit through
 * IDisposable: external sign-on through ExternalLogon, the OAuth password grant of
 * AuthorizationProvider, and the loading of add-asset settings by AddAssetConfig. Request wraps a
 * query string in an HttpRequest for the sign-in page, and Logon builds an ExternalLogonInfo. Text
 * flattens a field list to "ID Caption" entries joined by '|', so a whole list can be compared as
 * one string.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Web;
using Microsoft.Owin.Security.OAuth;
using MqCenCore;
using ServiceCensusCore;
using VNDBUtils;
using Xunit;

namespace BackEnd.Tests
{
    public class ServiceTests : IDisposable
    {
        private readonly Census _census = new Census();

        public void Dispose()
        {
            _census.Dispose();
        }

        /// <summary>
        /// Only the query string varies; the page address is fixed.
        /// </summary>
        private static HttpRequestBase Request(string query)
        {
            return new HttpRequestWrapper(new HttpRequest("", "http://localhost:8080/census/connect/SignIn", query));
        }

        /// <summary>
        /// UserName is set on both the info and its UserAccount, and FirstName is fixed so the
        /// created user can be checked.
        /// </summary>
        private static ExternalLogonInfo Logon(string userName, string email)
        {
            ExternalLogonInfo info = new ExternalLogonInfo { UserName = userName };
            info.UserAccount.UserName = userName;
            info.UserAccount.Email = email;
            info.UserAccount.FirstName = "Dana";
            return info;
        }

        [Fact]
        public void SignInLogsKnownUsersOnAndCreatesUnknownOnesOnlyWhenAutoCreateIsOn()
        {
            string query;
            Assert.True(new ExternalLogon(Request("View=Assets")).SignIn(Logon("admin", "admin@example.edu"), out query));
            // On success, the out query carries the logon type, the user name and ValidUser=1,
            // then the request's own query, with a trailing '&'.
            Assert.Equal("LogonType=1&UserName=admin&ValidUser=1&View=Assets&", query);
            // The sign-on's own session is closed: the service's session is the current one again.
            Assert.Same(_census.Db, VNDataStore.Current);
            // With an empty query, the default logon URL ends in a bare '?'.
            Assert.Equal("/census/logon.asp?", ExternalLogon.GetDefaultLogonURL(Request("")));

            // While SSOAutoCreateUser is not set, an unknown user fails and only ValidUser=0 comes
            // back.
            Assert.False(new ExternalLogon(Request("")).SignIn(Logon("dana@example.edu", "dana@example.edu"), out query));
            Assert.Equal("ValidUser=0&", query);

            // Turning on SSOAutoCreateUser lets SignIn create unknown users.
            _census.Db.ExecuteNonQuery("INSERT INTO tblSetting (Name, Value) VALUES ('SSOAutoCreateUser', '1')");
            // Even with auto-create on, a logon without an email fails and adds no user, as the
            // last assertion checks.
            Assert.False(new ExternalLogon(Request("")).SignIn(Logon("erin@example.edu", ""), out query));
            Assert.True(new ExternalLogon(Request("")).SignIn(Logon("dana@example.edu", "dana@example.edu"), out query));
            // The user name is URL-encoded in the query, so '@' becomes %40.
            Assert.Equal("LogonType=1&UserName=dana%40example.edu&ValidUser=1&", query);
            Assert.Equal("Dana|dana@example.edu", _census.Value("SELECT First_Name || '|' || Email_1 FROM tblUser WHERE UserName = 'dana@example.edu'"));
            Assert.Equal("0", _census.Value("SELECT COUNT(*) FROM tblUser WHERE UserName = 'erin@example.edu'"));
        }

        [Fact]
        public void PasswordGrantValidatesOnlyTheRightPassword()
        {
            AuthorizationProvider provider = new AuthorizationProvider();
            OAuthAuthorizationServerOptions options = new OAuthAuthorizationServerOptions();
            OAuthGrantResourceOwnerCredentialsContext right = new OAuthGrantResourceOwnerCredentialsContext(options, "admin", "secret");
            provider.GrantResourceOwnerCredentials(right).Wait();
            Assert.True(right.IsValidated);
            // A validated context carries a Bearer identity named after the user and in the Admins
            // role.
            Assert.Equal("Bearer", right.Identity.AuthenticationType);
            Assert.Equal("admin", right.Identity.Name);
            Assert.True(new ClaimsPrincipal(right.Identity).IsInRole("Admins"));

            OAuthGrantResourceOwnerCredentialsContext wrong = new OAuthGrantResourceOwnerCredentialsContext(options, "admin", "guess");
            provider.GrantResourceOwnerCredentials(wrong).Wait();
            Assert.False(wrong.IsValidated);
            // A wrong password leaves the context unvalidated and without an identity.
            Assert.Null(wrong.Identity);
        }

        [Fact]
        public void AddAssetSettingsListTheChosenFieldsWithTheirCaptions()
        {
            // The choices of the two settings are asset fields (choice ID = field ID); row 32 holds the chosen ones.
            _census.Db.ExecuteNonQuery("INSERT INTO tblChoice (nID, FieldID, Name) VALUES (201, 323, 'Name'), (204, 323, 'Serial Number'), (205, 323, 'Asset Tag'), " +
                "(203, 324, 'Asset Type'), (206, 324, 'External ID')");
            // Row 32 names the chosen fields by caption, separated by semicolons.
            _census.Db.ExecuteNonQuery("INSERT INTO tblConfig (nID, Name, AddAssetsFields, AddAssetsUniqueFields) VALUES (32, 'Add assets', 'Name;Serial Number', 'External ID;Asset Type')");

            AddAssetConfig config = new AddAssetConfig(_census.Session);
            config.Load();

            Assert.Equal("201 Name|204 Serial Number|205 Asset Tag", Text(config.Settings.AllPossibleFields));
            // Selected entries keep their choice ID, but the caption becomes the field name
            // without spaces: for example, Serial Number gives SerialNumber.
            Assert.Equal("201 Name|204 SerialNumber", Text(config.Settings.SelectedPossibleFields));
            Assert.Equal("203 Asset Type|206 External ID", Text(config.Settings.AllPossibleUniqueFields));
            // The chosen unique fields come back with SerialNumber added, though it is not among
            // the chosen captions, and Asset Type becomes AssetTypeFull.
            Assert.Equal("203 AssetTypeFull|206 ExternalID|204 SerialNumber", Text(config.Settings.SelectedUniqueFields));
        }

        private static string Text(System.Collections.Generic.List<ServiceCensusCore.RequestEntities.FieldSimple> fields)
        {
            return string.Join("|", fields.Select(f => f.ID + " " + f.Caption));
        }
    }
}
