/*
 * Keeps the signed-in session for the remote API: the access and refresh tokens, the granted
 * scopes and the agency name. LoginAsync first clears any earlier session. It then posts the
 * credentials as a password grant, stores the returned tokens and saves settings. Next it reads
 * the user information into Scopes, and reads the organization name only when the Agency scope was
 * granted. Every API URL comes from CreateApiUrlBuilder, which adds the current access token, so
 * the token must be stored before the later requests are built. Logout resets all session state
 * except MailAddress.
 */
using NLog;
using EvmeRen.Constants;
using EvmeRen.Utils;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
namespace EvmeRen.Models
{
    public class Account
    {
        /// <summary>
        /// Unmatch comes from a 400 reply to the authorize request, Blocked from a 403, and
        /// OtherError from any other failing status.
        /// </summary>
        public enum LoginResult { Ok, Unmatch, Blocked, OtherError }
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly CoreModel core;
        /// <summary>
        /// Sent as the access_token query parameter on every URL from CreateApiUrlBuilder; it is
        /// null after Logout, and the builder then leaves the parameter out.
        /// </summary>
        private string AccessToken { get; set; }

        private string RefreshToken { get; set; }

        /// <summary>
        /// Set only when authorization succeeds, and Logout does not clear it.
        /// </summary>
        public string MailAddress { get; set; }

        public string AgencyName { get; private set; }

        public List<Scope> Scopes { get; } = new List<Scope>();

        public Account(CoreModel core)
        {
            this.core = core;
        }

        public void Logout()
        {
            AccessToken = null;
            RefreshToken = null;
            Scopes.Clear();
            AgencyName = null;
        }

        /// <summary>
        /// A new builder is made on each call and copies the token held at that moment, so a
        /// builder created before login never carries the later token.
        /// </summary>
        public HttpRequests.UrlBuilder CreateApiUrlBuilder()
        {
            return new ApiUrlBuilder(AccessToken, core.ApiHost);
        }

        private class ApiUrlBuilder : HttpRequests.UrlBuilder
        {
            private readonly string token;
            private readonly string host;
            public ApiUrlBuilder(string token, string host)
            {
                this.token = token;
                this.host = host;
            }
            protected override void SetDefaultValues()
            {
                builder.Scheme = "https";
                builder.Host = host;
                // A null, empty or whitespace token is skipped, as happens for the authorize
                // request itself right after Logout.
                if (!token.IsNullOrWhiteSpace())
                {
                    query["access_token"] = token;
                }
            }
        }

        public async Task<LoginResult> LoginAsync(string mailAddress, string password)
        {
            // Clearing first means a failed login leaves no tokens or scopes from an earlier
            // session.
            Logout();
            var client = core.HttpClient;
            {
                var url = CreateApiUrlBuilder()
                .Path(@"/auth/authorize")
                .Build();
                var content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {{ "client_id", "YOUR_CLIENT_ID" }
                    ,{ "client_secret", "YOUR_CLIENT_SECRET" }
                    ,{ "grant_type", "password" }
                    ,{ "username", mailAddress }
                    ,{ "password", password }
                    ,{ "scope", "agency,use" }
                    });
                // There is no catch here, so transport exceptions from PostAsync leave LoginAsync
                // as exceptions rather than as a LoginResult.
                var response = await client.PostAsync(url, content);
                try
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var res = await HttpRequests.ParseJsonResponse<AuthorizeResponse>(response);
                        AccessToken = res.AccessToken;
                        RefreshToken = res.RefreshToken;
                        MailAddress = mailAddress;
                        core.SaveSettings();
                    }
                    else
                    {
                        switch (response.StatusCode)
                        {
                            case HttpStatusCode.BadRequest:
                                return LoginResult.Unmatch;
                            case HttpStatusCode.Forbidden:
                                return LoginResult.Blocked;
                            default:
                                return LoginResult.OtherError;
                        }
                    }
                }
                finally
                {
                    // The finally block runs on every path, including the early returns in the
                    // switch.
                    response?.Dispose();
                }
            }
            {
                var url = CreateApiUrlBuilder()
                .Path(@"/api/user/information")
                .Build();
                // This URL is built after AccessToken was stored, so it carries the new token. If
                // the request fails, Scopes stays empty and the login still returns Ok.
                var response = await client.GetAsync(url);
                try
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var info = await HttpRequests.ParseJsonResponse<UserInformationResponse>(response);
                        Scopes.Clear();
                        var type = typeof(Scope);
                        foreach (var scope in info.Scopes)
                        {
                            // Parsing ignores case, so "agency" maps to Scope.Agency. A scope name
                            // with no matching enum member throws and ends the login with an
                            // exception.
                            var enumScope = (Scope)System.Enum.Parse(type, scope, true);
                            Scopes.Add(enumScope);
                            logger.Info($"scope={enumScope}");
                        }
                    }
                }
                finally
                {
                    response?.Dispose();
                }
            }
            if (Scopes.Contains(Scope.Agency))
            {
                var url = CreateApiUrlBuilder()
                    .Path(@"/agency/organization/information")
                    .Build();
                var response = await client.GetAsync(url);
                try
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var info = await HttpRequests.ParseJsonResponse<AgencyInformationResponse>(response);
                        AgencyName = info.Agency;
                        logger.Info($"agency={AgencyName}");
                    }
                }
                finally
                {
                    response?.Dispose();
                }
            }
            // Ok is reached whenever authorization succeeded, even if the information requests
            // returned failing statuses.
            return LoginResult.Ok;
        }
    }
}
