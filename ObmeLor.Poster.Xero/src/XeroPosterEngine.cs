/*
 * Signs in to Xero through an embedded browser window and caches the resulting token, client,
 * configuration and tenant for reuse by every Xero poster in the process. GetConnectionData
 * creates a random state and PKCE code verifier and shows a modal sign-in window (GetCode) that
 * watches navigations for the returned code. It then swaps the code for a token and picks a
 * tenant. The generic engine attaches a script to its poster, gives it the shared connection
 * before each Process call, and forwards BeforePost to it.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using ObmeLor.Core;
using ObmeLor.Core.Postable;
using ObmeLor.Poster.Shared;
using ObmeLor.Scripting;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

using Xero.NetStandard.OAuth2.Client;
using Xero.NetStandard.OAuth2.Config;
using Xero.NetStandard.OAuth2.Models;
using Xero.NetStandard.OAuth2.Token;


namespace ObmeLor.Poster.Xero
{
    /// <summary>
    /// Holds everything a poster needs for API calls after sign-in: the configuration and client
    /// used to sign in, the issued token, and the tenant whose data is posted to.
    /// </summary>
    public class XeroConnectionData
    {
        public XeroConnectionData(XeroConfiguration configuration, IXeroToken token, XeroClient client, Guid tenantID)
        {
            Configuration = configuration;
            Token = token;
            Client = client;
            TenantID = tenantID;
        }

        public XeroConfiguration Configuration { get; set; }
        public IXeroToken Token { get; set; }
        public XeroClient Client { get; set; }
        public Guid TenantID { get; set; }
    }

    public static partial class XeroPosterEngine
    {
        internal static readonly string CLIENT_ID = "YOUR_XERO_CLIENT_ID";
        internal static readonly string CALLBACK_URI = "http://localhost:8888/callback";

        /// <summary>
        /// Shared across all engines in the process; stays null until the first successful sign-in
        /// and is replaced whenever sign-in runs again.
        /// </summary>
        private static XeroConnectionData? _connectionData;

        public static XeroConnectionData? GetConnectionDataOrNull()
        {
            return _connectionData;
        }

        /// <summary>
        /// Builds the connection once and caches it for the process; later calls return the cached
        /// data until its token expires, after which sign-in runs again. Must be called on a thread
        /// that can show a WPF window.
        /// </summary>
        public static async Task<XeroConnectionData> GetConnectionData()
        {
            // A cached connection is reused only while its token's expiry lies in the future;
            // otherwise the whole interactive sign-in is repeated rather than refreshed.
            if (_connectionData != null && _connectionData.Token.ExpiresAtUtc > DateTime.UtcNow)
                return _connectionData;

            var state = CreateState();
            var xconfig = new XeroConfiguration
            {
                ClientId = CLIENT_ID,
                CallbackUri = new Uri(CALLBACK_URI),
                Scope = "accounting.attachments",
                State = state
            };
            var client = new XeroClient(xconfig);

            // The verifier's character set has 56 characters: upper and lower case letters plus
            // four symbols, without digits.
            const string allowed = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz-._~";

            // Generate a random length between 43 and 127 characters
            int len = RandomNumberGenerator.GetInt32(43, 128);

            // Build the verifier from the allowed set
            char[] buf = new char[len];
            for (int i = 0; i < len; i++)
                buf[i] = allowed[RandomNumberGenerator.GetInt32(0, allowed.Length)];

            // The same verifier goes into the login URI and, later, raw into the token request, so
            // it must stay unchanged between the two calls.
            var codeVerifier = new string(buf);

            // Blocks in a modal window until a code arrives or the window closes; a false result
            // is reported as a cancelled post.
            if (!GetCode(client.BuildLoginUriPkce(codeVerifier), state, out var code))
            {
                throw new PostCancelledException();
            }

            // Running the token exchange on a pool thread and blocking on Result keeps its awaits
            // off the calling WPF thread's context, so blocking that thread does not stall them.
            _connectionData = Task.Run(async () =>
                   {
                       var token = await client.RequestAccessTokenPkceAsync(code, codeVerifier).ConfigureAwait(false);
                       var tenants = await client.GetConnectionsAsync(token);

                       if (tenants.Count == 0)
                       {
                           Logger.Send(LogType.Error, "", "Xero Error: No tenant found.");
                           throw new PostFailedMessageException("Post failed when connecting to server.");
                       }

                       // When the account has several connections, the first one returned is used.
                       return new XeroConnectionData(xconfig, token, client, tenants[0].TenantId);
                   }).Result;

            return _connectionData;
        }

        /// <summary>
        /// Only letters are used because StateRegex captures letters alone; any other character
        /// would cut the echoed state short and fail the comparison in GetCode.
        /// </summary>
        private static string CreateState()
        {
            const string allowed = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

            // Generate a random length between 43 and 127 characters
            int len = RandomNumberGenerator.GetInt32(43, 128);

            // Build the state from the allowed set
            char[] buf = new char[len];
            for (int i = 0; i < len; i++)
                buf[i] = allowed[RandomNumberGenerator.GetInt32(0, allowed.Length)];

            return new string(buf);
        }

        /// <summary>
        /// Returns true with the code only when a navigation carried both code= and state= and the
        /// window closed with a true dialog result; the state is checked after the window closes.
        /// </summary>
        private static bool GetCode(string link, string state, [NotNullWhen(true)] out string? code)
        {
            string signInUrl = link;

            var signInWindow = new Window
            {
                Width = 800,
                Height = 600,
                Title = "Sign in to Xero"
            };

            string? resultCode = null;
            string? resultState = null;

            var webView = new WebView2();

            webView.NavigationStarting += (_, e) =>
            {
                // Navigations without both parameters are ignored, so ordinary sign-in pages load
                // normally.
                var match = CodeRegex().Match(e.Uri);
                if (!match.Success)
                    return;
                var stateMatch = StateRegex().Match(e.Uri);
                if (!stateMatch.Success)
                    return;
                resultCode = match.Groups[1].Value;
                resultState = stateMatch.Groups[1].Value;
                // Closing is queued on the dispatcher; the null check stops DialogResult from
                // being set again once the window has already been given a result.
                signInWindow.Dispatcher.BeginInvoke(() =>
                {
                    if (signInWindow.DialogResult == null)
                    {
                        signInWindow.DialogResult = true;
                        signInWindow.Close();
                    }
                });
            };

            webView.Source = new Uri(signInUrl);
            signInWindow.Content = webView;

            var result = signInWindow.ShowDialog();

            // If the state echoed back differs from the one generated, the code is rejected with a
            // logged error and a PostException.
            if(resultState != state)
            {
                Logger.Send(LogType.Error, "", "State did not match for connecting to Xero");
                throw new PostException("Error connecting to server.");
            }

            code = resultCode;
            return result ?? false;
        }
        
        [GeneratedRegex("state=([A-Za-z]+)")]
        private static partial Regex StateRegex();
        
        [GeneratedRegex("code=([A-Za-z0-9\\-._~]+)")]
        private static partial Regex CodeRegex();
    }

    /// <summary>
    /// Connects the shared sign-in to a typed poster; AfterPost does nothing here.
    /// </summary>
    public class XeroPosterEngine<TPostable, TSettings> : BasePosterEngine<TPostable, IXeroPoster<TPostable, TSettings>, TSettings>
        where TPostable : Entity, IPostable, IRemotable, IPersistent, new()
        where TSettings : XeroPosterSettings, new()
    {
        protected override IXeroPoster<TPostable, TSettings> CreatePoster()
        {
            var result = base.CreatePoster();
            result.Script = GetScriptDocument();
            return result;
        }
        
        public override bool BeforePost(IDataModel<TPostable> model)
        {
            return Poster.BeforePost(model);
        }

        protected override IPostResult<TPostable> DoProcess(IDataModel<TPostable> model)
        {
            // Blocks until a connection is available, which may open the sign-in window, and gives
            // it to the poster before every Process call.
            Poster.ConnectionData = XeroPosterEngine.GetConnectionData().Result;
            return Poster.Process(model);
        }

        public override void AfterPost(IDataModel<TPostable> model, IPostResult<TPostable> result)
        {
        }
    }
    
    
    public abstract class XeroPosterSettings : PosterSettings
    {
        protected abstract string DefaultScript();
        
        /// <summary>
        /// The posted type is ignored; every Xero settings subclass supplies a single default
        /// script.
        /// </summary>
        public override string DefaultScript(Type TPostable)
        {
            return DefaultScript();
        }
    }
    
    [Caption("Xero")]
    public interface IXeroPoster<TPostable, TSettings> : IPoster<TPostable, TSettings>
        where TPostable : Entity, IPostable, IRemotable, IPersistent, new()
        where TSettings : PosterSettings
    {
        /// <summary>
        /// Write-only: the engine assigns the script when it creates the poster.
        /// </summary>
        ScriptDocument Script { set; }
        XeroConnectionData? ConnectionData { get; set; }
        
        bool BeforePost(IDataModel<TPostable> model);
        IPostResult<TPostable> Process(IDataModel<TPostable> model);
    }
}
