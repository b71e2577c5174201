/*
 * Signs a user in to MYOB AccountRight through an OAuth authorisation-code flow shown in a
 * WebView2 dialog, then binds that session to a chosen company file before each post. The static
 * engine builds the consent URL and reads the code and business ID from the intercepted redirect.
 * It exchanges the code for tokens and keeps the result in one process-wide MYOBConnectionData
 * until ResetConnection clears it. The generic engine's DoProcess calls LoadConnectionData first,
 * which reuses that session and asks for a company file and its credentials when the global
 * settings lack them. It saves the answers and hands the connection to the poster before
 * Poster.Process runs.
 */
using System;
using System.Linq;
using System.Web;
using System.Windows;
using ObmeLor.Core;
using ObmeLor.Core.Postable;
using ObmeLor.DynamicGrid;
using ObmeLor.Poster.Shared;
using ObmeLor.Scripting;
using MYOB.AccountRight.SDK;
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Services;
using Microsoft.Web.WebView2.Wpf;

namespace ObmeLor.Poster.MYOB;

/// <summary>
/// Holds one signed-in MYOB session. The API configuration, token service and company-file service
/// are fixed at construction, while GetConnectionData and LoadConnectionData fill in the company
/// file, its credentials and the business ID afterwards.
/// </summary>
public class MYOBConnectionData
{
    public MYOBConnectionData(ApiConfiguration configuration, CompanyFileService cfService, IOAuthKeyService authKey)
    {
        Configuration = configuration;
        CompanyFileService = cfService;
        AuthKey = authKey;
    }

    public ApiConfiguration Configuration { get; set; }
    public CompanyFileService CompanyFileService { get; set; }
    
    /// <summary>
    /// Null until LoadConnectionData binds a file; its Id is compared with the saved setting to
    /// decide whether the file must be resolved again.
    /// </summary>
    public CompanyFile? CompanyFile { get; set; }
    public CompanyFileCredentials? CompanyFileCredentials { get; set; }
    public CompanyFileWithResources? ActiveCompanyFile { get; set; }
    public IOAuthKeyService AuthKey { get; set; }

    /// <summary>
    /// Taken from the businessId query value on the redirect, and Guid.Empty when that value is
    /// missing or is not a GUID.
    /// </summary>
    public Guid BusinessId { get; set; }
}

public static class MYOBPosterEngine
{
    internal static readonly string DEV_KEY = "YOUR_MYOB_CLIENT_ID";
    internal static readonly string SECRET_KEY = "YOUR_MYOB_CLIENT_SECRET";

    internal const string AUTH_URL = "https://secure.myob.com/oauth2/account/authorize";

    /// <summary>
    /// A space-separated scope list, escaped as a whole before it goes into the consent URL.
    /// </summary>
    internal const string AUTH_SCOPE = "sme-purchases sme-sales sme-general-ledger sme-contacts-supplier sme-contacts-customer sme-company-file";
    
    /// <summary>
    /// Only the host of this value is used to recognise the redirect, so any path or query on that
    /// host counts as the sign-in result.
    /// </summary>
    internal const string REDIRECT_URL = "https://desktop";
    internal const string API_BASE_URL = "https://api.myob.com/accountright/";
    
    /// <summary>
    /// A process-wide cache shared by every engine instance. GetConnectionData sets it and only
    /// ResetConnection clears it, so later posts skip the sign-in window.
    /// </summary>
    private static MYOBConnectionData? _connectionData;

    /// <summary>
    /// Runs the MYOB sign-in flow, returning the authorisation code from the
    /// redirect URL the browser was sent back to. The MYOB consent page is hosted in
    /// the WebView2 control - the page redirects to <c>https://desktop/?code=...</c>,
    /// so we intercept that navigation and shut the window.
    /// </summary>
    public static bool GetAuthorisationCode(IApiConfiguration config, out string code, out Guid businessId, bool promptConsent = false)
    {
        // The redirect URI and the scope are percent-escaped because they contain characters such
        // as ':', '/' and spaces; the client ID is inserted as is.
        var redirectUrl = Uri.EscapeDataString(config.RedirectUrl);
        var scope = Uri.EscapeDataString(AUTH_SCOPE);
        // prompt=consent is the OAuth parameter that asks for the consent screen to be shown
        // again; without promptConsent nothing is appended.
        var prompt = promptConsent ? "&prompt=consent" : "";
        var url = $"{AUTH_URL}?client_id={config.ClientId}&redirect_uri={redirectUrl}&scope={scope}&response_type=code{prompt}";

        var window = new Window
                     {
                         Width = 800,
                         Height = 600,
                         Title = "Sign in to MYOB"
                     };
        
        // The navigation handler writes these and the code below reads them after ShowDialog
        // returns, all on the UI thread that runs the modal loop.
        string? resultCode = null;
        string? errorCode = null;
        var resultBusinessId = Guid.Empty;
        
        var webView = new WebView2();
        
        // The redirect to https://desktop/?code=... is a navigation the WebView
        // tries to perform - intercept it rather than letting the browser attempt
        // to load a host that doesn't exist.
        webView.NavigationStarting += (_, e) =>
        {
            // Every other navigation, including the MYOB sign-in pages themselves, goes ahead
            // untouched.
            if(!IsRedirectUrl(e.Uri))
                return;
            
            // Cancelling stops the WebView from trying to load the redirect host; only the query
            // string is needed.
            e.Cancel = true;
            
            var query = HttpUtility.ParseQueryString(new Uri(e.Uri).Query);
            resultCode = query["code"];
            errorCode = query["error"];
            Guid.TryParse(query["businessId"], out resultBusinessId);
            
            // Closing is queued on the dispatcher rather than done inside the WebView event. The
            // DialogResult check keeps a second redirect, arriving before the close runs, from
            // setting it again.
            window.Dispatcher.BeginInvoke(() =>
            {
                if (window.DialogResult == null)
                {
                    window.DialogResult = true;
                    window.Close();
                }
            });
        };
        webView.Source = new Uri(url);
        
        window.Content = webView;
        
        // ShowDialog returns true only when the handler set DialogResult; closing the window by
        // hand gives false or null, and the method then returns false.
        if(window.ShowDialog().GetValueOrDefault(false))
        {
            // An error value on the redirect becomes an exception even though the dialog closed
            // normally, so it is never mistaken for a cancel.
            if(!errorCode.IsNullOrWhiteSpace())
                throw new PostFailedMessageException($"MYOB refused the authorisation request: {errorCode}");
            // resultCode can still be null here if the redirect carried neither code nor error;
            // GetConnectionData checks for that.
            code = resultCode!;
            businessId = resultBusinessId;
            return true;
        }

        code = null!;
        businessId = Guid.Empty;
        return false;
    }

    /// <summary>
    /// Matches by host only, ignoring case, scheme, path and query; strings that do not parse as
    /// absolute URIs are rejected.
    /// </summary>
    private static bool IsRedirectUrl(string url)
    {
        if(!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;
        
        var host = new Uri(REDIRECT_URL).Host;
        return string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the cached session without starting sign-in; null before the first successful
    /// GetConnectionData or after ResetConnection.
    /// </summary>
    public static MYOBConnectionData? GetConnectionDataOrNull() => _connectionData;

    /// <summary>
    /// The next GetConnectionData call shows the sign-in window again, and any company file bound
    /// to the old session is dropped with it.
    /// </summary>
    public static void ResetConnection()
    {
        _connectionData = null;
    }

    /// <summary>
    /// A cached session is returned as is, and promptConsent is then ignored. Otherwise the full
    /// sign-in and token exchange run, and a cancelled window raises PostCancelledException.
    /// </summary>
    public static MYOBConnectionData GetConnectionData(bool promptConsent = false)
    {
        if(_connectionData is not null)
            return _connectionData;
        
        var configuration = new ApiConfiguration(DEV_KEY, SECRET_KEY, REDIRECT_URL, "https://api.myob.com/accountright", true);

        var auth = new OAuthService(configuration);
        
        if(!GetAuthorisationCode(configuration, out var code, out var businessId, promptConsent))
            throw new PostCancelledException();
        if(code is null)
            throw new PostFailedMessageException("No authorisation code was received.");

        // GetTokens trades the one-time code for the session tokens. The company-file service and
        // the cached connection share this one key service.
        var oAuthKeyService = new SimpleOAuthKeyService() { OAuthResponse = auth.GetTokens(code) };

        var service = new CompanyFileService(configuration, authKey:oAuthKeyService);

        // Caching happens only after every step above succeeds, so a failure anywhere leaves the
        // next call to start sign-in again.
        _connectionData = new MYOBConnectionData(configuration, service, oAuthKeyService) { BusinessId = businessId };
        
        return _connectionData;
    }
}

/// <summary>
/// A base for MYOB posters: each post first makes sure there is a signed-in session and a resolved
/// company file, then hands the work to the TPoster instance.
/// </summary>
public abstract class MYOBPosterEngine<TPostable, TPoster, TSettings> : BasePosterEngine<TPostable, TPoster, TSettings>, IGlobalSettingsPosterEngine<TPoster, MYOBGlobalPosterSettings>
    where TPoster : class, IMYOBPoster<TPostable, TSettings>
    where TPostable : Entity, IPostable, IRemotable, IPersistent, new()
    where TSettings : MYOBPosterSettings, new()
{
    /// <summary>
    /// The interface members are reached through a cast because they are not callable as ordinary
    /// members of this class.
    /// </summary>
    private MYOBGlobalPosterSettings GetGlobalSettings()
    {
        return ((IGlobalSettingsPosterEngine<TPoster,MYOBGlobalPosterSettings>)this).GetGlobalSettings();
    }

    private void SaveGlobalSettings(MYOBGlobalPosterSettings settings)
    {
        ((IGlobalSettingsPosterEngine<TPoster,MYOBGlobalPosterSettings>)this).SaveGlobalSettings(settings);
    }

    protected override TPoster CreatePoster()
    {
        var posterobj = base.CreatePoster();
        // The poster gets the engine's script document so WrapScript can call into it; with a null
        // document those calls succeed without running anything.
        posterobj.Script = GetScriptDocument();
        return posterobj;
    }

    public override bool BeforePost(IDataModel<TPostable> model) => Poster.BeforePost(model);

    /// <summary>
    /// Opens the MYOB consent flow (only if a session hasn't already been
    /// established) and resolves the selected company file, prompting for its
    /// credentials when required.
    /// </summary>
    protected void LoadConnectionData()
    {
        // This may open the sign-in window on first use; later calls return the cached session.
        var connection = MYOBPosterEngine.GetConnectionData();
        var settings = GetGlobalSettings();
        
        // The file is resolved again when none is bound yet or the saved setting now names a
        // different file; otherwise the bound file and credentials are reused unchanged.
        if(connection.CompanyFile == null || connection.CompanyFile.Id != settings.CompanyFile.ID)
        {
            CompanyFileCredentials credentials;
            
            // An empty ID means no file has been saved, so the user picks one, and it is persisted
            // before credentials are asked for.
            if(settings.CompanyFile.ID == Guid.Empty)
            {
                var cf = MYOBCompanyFileSelectionDialog.SelectCompanyFile();
                if (cf == null)
                    throw new PostCancelledException();
                settings.CompanyFile.ID = cf.Id;
                settings.CompanyFile.Name = cf.Name;
                
                SaveGlobalSettings(settings);
                // The choice is stored at once, so cancelling the credential prompt below still
                // keeps the selected file.
                settings.CommitChanges();
            }
        
            // The prompt appears only when credentials are expected and no user ID is saved; a
            // saved user ID is used as is, even with an empty password.
            if (!settings.NoCredentials && settings.CompanyFileUserID.IsNullOrWhiteSpace())
            {
                var creds = new MYOBCompanyFileCredentials
                            {
                                UserID = settings.CompanyFileUserID,
                                Password = settings.CompanyFilePassword,
                                NoCredentials = settings.NoCredentials
                            };
                if (DynamicGridUtils.EditObject(creds, null, false, grid =>
                    {
                        // Validation rejects an empty user ID unless the no-credentials box is
                        // ticked, the same condition that opened the prompt.
                        grid.OnValidate += (_, items, errors) =>
                        {
                            var item = items.FirstOrDefault();
                            if(item is null)
                                return;

                            if (!item.NoCredentials && item.UserID.IsNullOrWhiteSpace())
                                errors.Add("[UserID] cannot be blank");
                        };
                    }))
                {
                    settings.NoCredentials = creds.NoCredentials;
                    settings.CompanyFileUserID = creds.UserID;
                    settings.CompanyFilePassword = creds.Password;
                    SaveGlobalSettings(settings);
                    settings.CommitChanges();
                }
                else
                {
                    throw new PostCancelledException();
                }
            }

            // With NoCredentials set, the settings have already blanked both values, so empty
            // credentials are sent.
            credentials = new CompanyFileCredentials(settings.CompanyFileUserID, settings.CompanyFilePassword);

            // The file URI is API_BASE_URL, which already ends in a slash, followed directly by
            // the file ID.
            connection.CompanyFile = new CompanyFile()
            {
                Id = settings.CompanyFile.ID,
                Name = settings.CompanyFile.Name,
                Uri = new Uri($"{MYOBPosterEngine.API_BASE_URL}{settings.CompanyFile.ID}")
            };
            connection.CompanyFileCredentials = credentials;
        }

        // This is set on every call, including when the bound file was reused, so the poster
        // always sees the current session.
        Poster.ConnectionData = connection;
    }

    protected override IPostResult<TPostable> DoProcess(IDataModel<TPostable> model)
    {
        // Connection setup runs before each Process call, so the sign-in and file prompts can
        // appear during a post and cancel it with PostCancelledException.
        LoadConnectionData();
        return Poster.Process(model);
    }

    public override void AfterPost(IDataModel<TPostable> model, IPostResult<TPostable> result)
    {
    }
}
