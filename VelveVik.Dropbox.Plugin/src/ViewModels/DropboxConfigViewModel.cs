/*
 * Edits the Dropbox settings and runs sign-in with PKCE. Browser sign-in checks for an http
 * loopback Redirect URI, listens on its host and port, opens a fresh authorize URL and waits up to
 * five minutes for a request on the redirect path whose state matches, then exchanges the code.
 * Pasted-code sign-in builds the URL with no redirect, and ExchangeCode later uses its verifier.
 * The verifier, state and authorize URL are shared between NewAuthorizeUrl and these later steps,
 * so each new URL supersedes the one before. Commands run through RunAsync, which turns any
 * exception into ErrorMessage.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalviDex.Common;

namespace VelveVik.Dropbox.Plugin.ViewModels;

/// <summary>
/// The Dropbox settings view: app credentials, sign-in with PKCE in the browser (a loopback listener on the
/// Redirect URI takes the answer) or by a pasted code, the account and the upload options.
/// </summary>
public partial class DropboxConfigViewModel : ObservableObject
{
    /// <summary>
    /// Keeps the fields this view does not edit, such as the service addresses; ToSettings copies
    /// it with the edited values.
    /// </summary>
    private DropboxSettings _settings;
    /// <summary>
    /// Set only while a browser sign-in waits, so CancelLogin can stop it.
    /// </summary>
    private CancellationTokenSource? _login;
    private string? _verifier;
    private string? _state;
    private string? _authorizeUrl;

    [ObservableProperty] private string _clientId;
    [ObservableProperty] private string _redirectUri;
    [ObservableProperty] private string? _clientSecret = SecretStore.Get(DropboxApi.SecretKey);
    /// <summary>
    /// Read once when the view model is created; the sign-in and sign-out commands update it later.
    /// </summary>
    [ObservableProperty] private bool _isConnected = DropboxApi.IsSignedIn;
    [ObservableProperty] private bool _isLoginInProgress;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string _authorizationCode = string.Empty;
    [ObservableProperty] private string _uploadPath;
    [ObservableProperty] private bool _autoCreateShareableLink;
    [ObservableProperty] private bool _useDirectLink;
    [ObservableProperty] private string? _errorMessage;

    public DropboxConfigViewModel(DropboxSettings settings)
    {
        _settings = settings;
        _clientId = settings.ClientId;
        _redirectUri = settings.RedirectUri;
        _uploadPath = settings.UploadPath;
        _autoCreateShareableLink = settings.AutoCreateShareableLink;
        _useDirectLink = settings.UseDirectLink;
    }

    /// <summary>
    /// Shows the settings of an import.
    /// </summary>
    public void Load(DropboxSettings settings) =>
        (_settings, ClientId, RedirectUri, UploadPath, AutoCreateShareableLink, UseDirectLink) =
            (settings, settings.ClientId, settings.RedirectUri, settings.UploadPath, settings.AutoCreateShareableLink, settings.UseDirectLink);

    /// <summary>
    /// ClientId and RedirectUri are trimmed here, UploadPath is not.
    /// </summary>
    public DropboxSettings ToSettings() => _settings with
    {
        ClientId = ClientId.Trim(), RedirectUri = RedirectUri.Trim(), UploadPath = UploadPath,
        AutoCreateShareableLink = AutoCreateShareableLink, UseDirectLink = UseDirectLink
    };

    /// <summary>
    /// A null or empty secret removes the key, so RequestTokenAsync sends no client_secret.
    /// </summary>
    partial void OnClientSecretChanged(string? value)
    {
        if (string.IsNullOrEmpty(value)) SecretStore.Remove(DropboxApi.SecretKey);
        else SecretStore.Set(DropboxApi.SecretKey, value);
    }

    [RelayCommand]
    private void OpenAppConsole() => ShellHelper.Open(_settings.WebUrl + "/developers/apps");

    [RelayCommand]
    private Task LoginWithBrowserAsync() => RunAsync(async () =>
    {
        var settings = ToSettings();
        if (settings.ClientId.Length == 0 || !Uri.TryCreate(settings.RedirectUri, UriKind.Absolute, out var redirect) || !redirect.IsLoopback || redirect.Scheme != "http")
        {
            throw new InvalidOperationException("Enter the Client ID and a loopback Redirect URI such as http://127.0.0.1:52475/oauth2/callback.");
        }

        // Assigning _login exposes the source to CancelLogin; the five-minute lifetime cancels the
        // wait on its own.
        using var login = _login = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        using var listener = new HttpListener();
        listener.Prefixes.Add(redirect.GetLeftPart(UriPartial.Authority) + "/");
        IsLoginInProgress = true;
        try
        {
            listener.Start();
            // NewAuthorizeUrl sets _state before the browser opens, so it is ready when the answer
            // arrives.
            ShellHelper.Open(NewAuthorizeUrl(settings.RedirectUri));
            while (true)
            {
                // A timeout or CancelLogin makes WaitAsync throw OperationCanceledException,
                // caught below.
                var context = await listener.GetContextAsync().WaitAsync(login.Token);
                var query = context.Request.QueryString;
                // Requests on other paths get a 404 and the loop keeps waiting; the redirect path
                // counts as accepted only with a code and a state equal to this sign-in's.
                var answered = context.Request.Url!.AbsolutePath == redirect.AbsolutePath;
                var accepted = answered && query["code"] != null && query["state"] == _state;
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.StatusCode = answered ? 200 : 404;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(accepted
                    ? "ZalviDex is signed in to Dropbox. You may close this tab."
                    : "ZalviDex could not sign in to Dropbox. You may close this tab."));
                // The browser tab gets its reply before the token exchange starts.
                context.Response.Close();
                if (accepted)
                {
                    await FinishSignInAsync(query["code"]!, settings.RedirectUri);
                    return;
                }
                if (answered)
                {
                    // An answer on the redirect path that is not accepted ends the sign-in, using
                    // Dropbox's error text when present.
                    throw new InvalidOperationException($"Dropbox sign-in failed: {query["error_description"] ?? query["error"] ?? "the answer does not belong to this sign-in"}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw new InvalidOperationException("Sign-in canceled or timed out.");
        }
        finally
        {
            // Always runs, so the progress flag and the cancel target are cleared even after a
            // failure.
            _login = null;
            IsLoginInProgress = false;
        }
    });

    [RelayCommand]
    private void CancelLogin() => _login?.Cancel();

    [RelayCommand]
    private void OpenBrowserAgain()
    {
        // Reopens the same URL, so the verifier and state stay valid.
        if (_authorizeUrl != null) ShellHelper.Open(_authorizeUrl);
    }

    /// <summary>
    /// Builds a URL with no redirect URI, for the pasted-code path.
    /// </summary>
    [RelayCommand]
    private void OpenLoginUrl() => ShellHelper.Open(NewAuthorizeUrl(null));

    /// <summary>
    /// Any earlier authorize URL, from either path, leaves a verifier that satisfies this check.
    /// </summary>
    [RelayCommand]
    private Task ExchangeCodeAsync() => RunAsync(() => _verifier == null
        ? throw new InvalidOperationException("Open the login URL first, then paste the code it shows.")
        : FinishSignInAsync(AuthorizationCode, null));

    [RelayCommand]
    private Task RefreshAccountAsync() => RunAsync(async () =>
    {
        // A failed call throws from SendAsync and becomes ErrorMessage through RunAsync.
        var account = (await new DropboxApi(ToSettings()).PostAsync("/2/users/get_current_account"))!;
        StatusMessage = $"Signed in as {account["name"]!["display_name"]} ({account["email"]}).";
    });

    [RelayCommand]
    private Task ClearLoginAsync() => RunAsync(async () =>
    {
        // SignOutAsync ignores revoke failures, so the stored tokens are removed and the view
        // marked signed out.
        await new DropboxApi(ToSettings()).SignOutAsync();
        IsConnected = false;
        StatusMessage = null;
    });

    private string NewAuthorizeUrl(string? redirectUri)
    {
        // 32 random bytes encode to a 43-character verifier and 16 bytes to a 22-character state;
        // the challenge is the Base64Url SHA-256 of the verifier's ASCII bytes, matching the S256
        // method.
        _verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        _state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(_verifier)));
        return _authorizeUrl = new DropboxApi(ToSettings()).AuthorizeUrl(challenge, _state, redirectUri);
    }

    private async Task FinishSignInAsync(string code, string? redirectUri)
    {
        await new DropboxApi(ToSettings()).ExchangeAsync(code, _verifier!, redirectUri);
        IsConnected = true;
        AuthorizationCode = string.Empty;
        // RefreshAccountAsync runs through its own RunAsync, so a failure here sets ErrorMessage
        // without undoing IsConnected.
        await RefreshAccountAsync();
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Clears the last error so a stale message does not outlive a new attempt.
        ErrorMessage = null;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }
}
