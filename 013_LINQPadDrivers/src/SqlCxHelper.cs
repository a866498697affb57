/*
 * Creates and opens SQL connections, attaching Azure access tokens and recovering from some
 * authentication and password-expiry failures. GetConnection builds a connection, fills in a token
 * through PopulateAccessToken, and records the connection and whether its token came back quickly
 * in shared static fields. The short Open overload reads that record to decide whether a
 * connection gets the retrying open or a plain one. The full Open retries after token failures and
 * password-expiry errors, and can prompt for a new password on a separate STA thread before
 * rebuilding the connection string.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Data.Common;
using System.Transactions;
using LINQPad.Extensibility.DataContext;
using System.Diagnostics;
using LINQPad.Internal;
using LINQPad.Drivers.SqlClient;
using System.IO;

namespace LINQPad.Drivers
{
    public static class SqlCxHelper
    {
        /// <summary>
        /// Held while handling a password-expiry error, so only one thread shows the
        /// change-password dialog at a time.
        /// </summary>
        static object _passwordChangeLocker = new object();
        /// <summary>
        /// The most recent connection made by GetConnection outside startup, its connection info,
        /// and whether its token came back quickly; all guarded by _lastSqlCxLocker.
        /// </summary>
        static DbConnection _lastSqlCx;
        static IConnectionInfo _lastSqlCxInfo;
        static bool _lastSqlCxUsedCachedToken;
        static readonly object _lastSqlCxLocker = new object();


        public static void Reauthenticate(IConnectionInfo cxInfo)
        {
            // With null services and connection, a token is acquired with a forced login but
            // applied to no connection.
            PopulateAccessToken(null, null, cxInfo, true, false);
        }

        //-------- Connection Setup -------------------------

        public static DbConnection GetConnection(ISqlServices sqlServices, IConnectionInfo cxInfo, bool isOnStartup = false, bool open = false)
        {
            var cx = sqlServices.CreateConnection(cxInfo);

            // SQL CE connections skip token handling entirely.
            if (!cxInfo.DatabaseInfo.IsSqlCE)
            {
                var timerPopulateToken = Stopwatch.StartNew();
                var usedCachedToken = PopulateAccessToken(sqlServices, cx, cxInfo, false, isOnStartup);

                // Startup connections are not recorded, so the short Open overload never uses the
                // full retry path for them.
                if (!isOnStartup)
                    lock (_lastSqlCxLocker)
                    {
                        _lastSqlCx = cx;
                        _lastSqlCxInfo = cxInfo;
                        _lastSqlCxUsedCachedToken = usedCachedToken;
                    }
                timerPopulateToken.Stop();
            }

            if (open)
                Open(sqlServices, cx, cxInfo, isOnStartup);

            return cx;
        }

        public static void Open(ISqlServices sqlServices, DbConnection cx)
        {
            IConnectionInfo lastCxInfo;
            bool useFullOpen;
            lock (_lastSqlCxLocker)
            {
                lastCxInfo = _lastSqlCxInfo;
                // The full open runs only for the connection GetConnection most recently recorded,
                // and only if its token came back quickly.
                useFullOpen = ReferenceEquals(_lastSqlCx, cx) && _lastSqlCxUsedCachedToken;
            }
            if (useFullOpen)
                Open(sqlServices, cx, lastCxInfo);
            else
                OpenCore(cx);
        }

        public static void Open(ISqlServices sqlServices, DbConnection cx, IConnectionInfo cxInfo, bool isOnStartup = false)
        {
            // Automated runs and SQL CE open once, with no retry, re-login or password prompt.
            if (DataContextDriver.IsAutomated || cxInfo.DatabaseInfo.IsSqlCE)
            {
                OpenCore(cx);
                return;
            }

            // Captured so a later expiry error can tell whether another thread has already changed
            // the password.
            var oldPw = cxInfo.DatabaseInfo.Password;

            var attempt = 0;
            while (true)
            {
                var timerOpen = Stopwatch.StartNew();
                try
                {
                    OpenCore(cx);
                }
                catch (Exception ex) when
                    (!isOnStartup && cxInfo.DatabaseInfo.IsAzure && cxInfo.DatabaseInfo.UniversalAuthentication && ReferenceEquals(cx, _lastSqlCx) && _lastSqlCxUsedCachedToken
                        && cxInfo.DatabaseInfo.UniversalAuthentication
                        && sqlServices.IsAuthenticationError(ex))
                {
                    // The token is presumed stale, so a login is forced, the new token is applied
                    // to cx, and the open is tried once more.
                    _lastSqlCxUsedCachedToken = false;
                    PopulateAccessToken(sqlServices, cx, cxInfo, true, false);
                    OpenCore(cx);
                }
                // If opening failed, possibly because the password has expired, wait and retry...
                catch (Exception ex) when
                    (cxInfo.DatabaseInfo.SqlSecurity && timerOpen.ElapsedMilliseconds < 10000
                     && sqlServices.IsPotentialPasswordExpiryError(ex) &&
                     DataContextDriver.AllowPasswordExpiryPrompts && attempt++ < 3)
                {
                    // attempt++ is reached only when the earlier conditions hold, so attempts 0, 1
                    // and 2 pass and at most three 5-second retries happen.
                    Thread.Sleep(5000);
                    continue;
                }
                // if the password has expired, ask for a new one and reopen
                catch (Exception ex) when
                    (sqlServices.IsPasswordExpiryError(ex) && DataContextDriver.AllowPasswordExpiryPrompts)
                {
                    lock (_passwordChangeLocker)
                    {
                        if (oldPw != cxInfo.DatabaseInfo.Password)
                        {
                            // Another thread saved a new password, so the connection string is
                            // rebuilt from it and the loop tries again; cx2 is disposed when
                            // continue leaves the using block.
                            using (var cx2 = GetConnection(sqlServices, cxInfo))
                            {
                                cx.ConnectionString = cx2.ConnectionString;
                                continue;
                            }
                        }

                        // A failed change rethrows the original expiry error.
                        if (!ChangeSqlPassword(sqlServices, cxInfo))
                            throw;

                        using (var cx2 = GetConnection(sqlServices, cxInfo))
                        {
                            cx.ConnectionString = cx2.ConnectionString;
                            OpenCore(cx);
                        }
                    }
                }
                return;
            }
        }

        static void OpenCore(DbConnection cx)
        {
            cx.Open();
            // Every successful open, including retries, resets the transaction isolation level
            // through the driver.
            DataContextDriver.SetTransactionIsolationLevel(cx, null);
        }

        static bool ChangeSqlPassword(ISqlServices sqlServices, IConnectionInfo cxInfo)
        {
            var successful = false;
            // The dialog runs on its own thread because Windows Forms dialogs need a
            // single-threaded apartment; Join blocks the caller until it closes. An exception is
            // logged and leaves the result false.
            var thread = new Thread(() =>
            {
                try
                {
                    successful = ChangeSqlPasswordCore(sqlServices, cxInfo);
                }
                catch (Exception ex)
                {
                    DataContextDriver.WriteToLog(ex, "L2S.txt", "");
                }
            });
            if (!GlobalConstants.IsUnix)
                thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return successful;
        }

        static bool ChangeSqlPasswordCore(ISqlServices sqlServices, IConnectionInfo cxInfo)
        {
            using (var dlg = new UpdatePasswordForm(cxInfo.DatabaseInfo.Server, cxInfo.DatabaseInfo.UserName))
            {
                // Wraps the host window handle so the dialog is owned by it; the handle is
                // released in finally even if ShowDialog throws.
                var owner = new NativeWindow();
                owner.AssignHandle(LINQPad.Util.HostWindowHandle);

                DialogResult result;
                try
                {
                    result = dlg.ShowDialog(owner);
                }
                finally
                {
                    owner.ReleaseHandle();
                }

                if (result == DialogResult.OK)
                {
                    try
                    {
                        // The password is changed on the server with the current connection
                        // string, and only after that succeeds is the new password stored and
                        // saved.
                        sqlServices.ChangePassword(cxInfo.DatabaseInfo.GetCxString(), dlg.NewPassword);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "LINQPad", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return false;
                    }

                    cxInfo.DatabaseInfo.Password = dlg.NewPassword;
                    DataContextDriver.SaveNewPassword(cxInfo);
                }
            }

            // Returns false only when the server change throws.
            return true;
        }

        //-------------------------------------------------

        public static string GetAccessTokenPath(IConnectionInfo cxInfo)
        {
            // Null when the connection does not use Azure universal authentication.
            var msalDetails = MsalCallDetails.Create(cxInfo);
            if (msalDetails == null) return null;
            
            var path = Path.Combine(Interop.MsalUtil.MsalCacheFolder, Interop.MsalUtil.GetFilenameForAuthorityAndClient(msalDetails.Cloud.AuthenticationEndpoint + msalDetails.Domain, Interop.MsalUtil.DefaultClientID));
            // Returns the cache file path for this authority and the default client, or null if no
            // such file exists yet.
            return File.Exists(path) ? path : null;
        }

        static bool PopulateAccessToken(ISqlServices sqlServices, DbConnection cx, IConnectionInfo cxInfo, bool forceLogin, bool isOnStartup)
        {
            var dbInfo = cxInfo.DatabaseInfo;

            // Only Azure connections with non-SQL security get a token; everything else returns
            // false.
            if (dbInfo.IsAzure && dbInfo.AzureSecurity() != AzureSecurityKind.SQL)
            {
                //----- Codeflow Interactive Login (MSAL)
                Util.IAuthenticationToken tokenResult;
               
                // Universal authentication uses an interactive login; the else branch gets a token
                // from the connection string with password or integrated authentication.
                var msalDetails = MsalCallDetails.Create(cxInfo);
                if (msalDetails != null)
                {

                    (var cloud, var domain, var username) = msalDetails;
                    
                    var props = new SqlProps(cxInfo);
                    
                    // Prompt choice for the legacy flow: forceLogin always prompts, startup
                    // refreshes the session, otherwise prompting is automatic.
                    if (props.LegacyMFA)
                        tokenResult = Util.ActiveDirectory.AcquireTokenAsync(
                        cloud.AuthenticationEndpoint + domain,
                        cloud.AzureSqlEndpoint,
                        username,
                        null,
                        forceLogin ? Util.ActiveDirectory.PromptBehavior.Always :
                            isOnStartup ? Util.ActiveDirectory.PromptBehavior.RefreshSession :
                            Util.ActiveDirectory.PromptBehavior.Auto).Result;
                    
                    // Let O365 MSAL handle this
                    else
                    {
                        // At startup the MSAL flow throws instead of prompting; the DisplayToUser
                        // flag lets callers show the message.
                        if (isOnStartup)
                        {
                            var ex = new Exception("user_interaction_required");
                            ex.Data["DisplayToUser"] = true;
                            throw ex;
                        }
                        
                        tokenResult = Util.MSAL.AcquireTokenAsync(
                            cloud.AuthenticationEndpoint + domain,
                            cloud.AzureSqlDefaultScope,
                            username,
                            null,
                            (forceLogin ? Util.MSAL.Prompt.Consent : Util.MSAL.Prompt.Default),
                            false,
                            "Authentication for " + cxInfo,
                            null).Result;
                    }
                    

                }
                else
                    tokenResult = Util.ActiveDirectory.Internal.AcquireTokenForConnectionAsync(cxInfo.DatabaseInfo.Server + "." + cxInfo.DatabaseInfo.UserName, cx.ConnectionString + ";Authentication=Active Directory " + (dbInfo.SqlSecurity ? "Password;User ID=" + cxInfo.DatabaseInfo.UserName + ";Password=" + Esc(cxInfo.DatabaseInfo.Password) : "Integrated")).Result;

                // The token is applied only when both a connection and services were passed.
                if (!string.IsNullOrEmpty(tokenResult.AccessToken) && cx != null && sqlServices != null)
                {
                    sqlServices.PopulateAccessToken(cx, tokenResult.AccessToken);
                    // The result counts as a cached token when acquiring it took under 3000 ms of
                    // UI latency; for example, 1200 ms gives true and 4500 ms gives false.
                    return tokenResult.UILatency.TotalMilliseconds < 3000;
                }
            }
            return false;
        }

        /// <summary>
        /// Example: a;b becomes 'a;b'. A value with a single quote is wrapped in double quotes with
        /// any inner double quotes doubled, so it's becomes "it's".
        /// </summary>
        internal static string Esc(string pw)
        {
            // Quote password since it might contain ; or quotes
            if (pw.Contains('\''))
                pw = '"' + pw.Replace("\"", "\"\"") + '"';
            else if (pw.Contains(';') || pw.Contains('"'))
                pw = "'" + pw + '\'';

            return pw;
        }

        private record MsalCallDetails(Util.AzureCloud Cloud, string Domain, string LoginName)
        {
            public static MsalCallDetails Create(IConnectionInfo cxInfo)
            {
                var dbInfo = cxInfo.DatabaseInfo;
                // Returns null unless the connection is Azure with non-SQL security and universal
                // authentication.
                if (!(dbInfo.IsAzure && dbInfo.AzureSecurity() != AzureSecurityKind.SQL) || !dbInfo.UniversalAuthentication)
                    return null;

                var domain = dbInfo.TenantID ?? "";
                // A leading ! on the tenant ID is dropped, so !t becomes t.
                if (domain.StartsWith("!"))
                    domain = domain[1..];

                var host = (dbInfo.Server ?? "").Trim();

                var cloud = Util.AzureCloud.FindBySqlHostOrUri(host) ?? Util.AzureCloud.PublicCloud;

                var loginName = (dbInfo.UserName ?? "").Trim();
                var atSign = loginName.IndexOf('@');

                // With no tenant ID, the domain is the part after @ in the user name, or the whole
                // name. For example, u@d gives domain d and login u@d, while u gives domain u and
                // a null login name.
                domain = !string.IsNullOrWhiteSpace(domain) ? domain.Trim() :
                    atSign > -1 ? loginName[(atSign + 1)..] : loginName;

                if (atSign == -1)
                    loginName = null;

                return new(cloud, domain, loginName);
            }
        }
    }
}
