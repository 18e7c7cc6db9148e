/*
 * Uploads a stream into the account's sub-folder over FTP, FTPS or SFTP and builds the file's web
 * address from the account's settings. A single settings object is loaded once and changed in
 * place: view models write through to it and an import populates it, and it is saved when a view
 * leaves the tree and after an import. Upload wraps UploadFile, turns any exception into a failed
 * result and posts the outcome to the open view model's status message on the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using FluentFTP;
using Newtonsoft.Json;
using Renci.SshNet;
using VelveVik.Ftp.Plugin.ViewModels;
using VelveVik.Ftp.Plugin.Views;
using ZalviDex.Common;
using ZalviDex.UploaderPluginSdk;
using ZalviDex.Uploaders.PluginSdk;
using ZalviDex.Uploaders.PluginSdk.Platform;

namespace VelveVik.Ftp.Plugin;

/// <summary>
/// Uploads into the account's sub-folder over FTP, FTPS (FluentFTP, certificates checked against the system's
/// CA store) or SFTP (SSH.NET, password or key file) and returns the file's address on the account's web server.
/// </summary>
[UploaderProvider(
    "FTP",
    UploaderCategory.File,
    FileFormats = new[] { FileFormat.Image, FileFormat.Text, FileFormat.Archive, FileFormat.Binary },
    PluginName = "FTP / FTPS / SFTP Uploader",
    AuthType = "Password")]
public sealed class FtpUploader : Uploader, IUploaderConfigView, IUploaderConfigSettings
{
    private const string SettingsName = "Ftp";
    // The same instance is handed to every view model, so edits reach uploads immediately.
    private readonly FtpSettings _settings = PluginSettingsManager.Load<FtpSettings>(SettingsName);
    private readonly SharedConfigViewModel<FtpConfigViewModel> _viewModel = new();

    /// <summary>
    /// Every open view of the uploader shows one view model, dropped when its last view closes.
    /// </summary>
    public Control CreateConfigView()
    {
        var view = _viewModel.Show(new FtpConfigView(), () => new FtpConfigViewModel(_settings));
        // Each created view saves on detach; the save task is not awaited.
        view.DetachedFromLogicalTree += (_, _) => _ = PluginSettingsManager.SaveAsync(SettingsName, _settings);
        return view;
    }

    public string? GetConfigSettingsJson() => JsonConvert.SerializeObject(_settings);

    public void SetConfigSettingsJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        // PopulateObject overwrites only the properties present in the JSON; the rest keep their
        // values.
        JsonConvert.PopulateObject(json, _settings);
        // Makes an open view reread every property from the changed object.
        _viewModel.Current?.Refresh();
        _ = PluginSettingsManager.SaveAsync(SettingsName, _settings);
    }

    public override UploadResult Upload(Stream stream, string fileName)
    {
        UploadResult result;
        try
        {
            result = new UploadResult { IsSuccess = true, URL = UploadFile(stream, fileName) };
        }
        catch (Exception ex)
        {
            // The message names the protocol, as in "SFTP upload failed: ...".
            result = new UploadResult { Response = $"{_settings.Protocol} upload failed: {ex.Message}" };
        }

        var viewModel = _viewModel.Current;
        if (viewModel != null) Dispatcher.UIThread.Post(() => viewModel.StatusMessage = result.IsSuccess ? $"Uploaded: {result.URL}" : result.Response);
        return result;
    }

    private string UploadFile(Stream stream, string fileName)
    {
        var s = _settings;
        // A pattern expanding to "/a/b/" gives sub "a/b" and path "a/b/shot.png"; an empty
        // expansion leaves just "shot.png".
        var sub = NamePattern.Expand(s.SubFolderPath, fileName).Trim('/');
        var path = sub.Length > 0 ? sub + "/" + fileName : fileName;
        // An empty password is used when none is stored; SFTP ignores it when a key file is set.
        var password = SecretStore.Get(FtpSettings.PasswordKey) ?? string.Empty;
        if (s.Protocol == FtpProtocol.SFTP)
        {
            // A set Keypath switches SFTP to key authentication, with the stored passphrase or
            // null.
            using var client = string.IsNullOrEmpty(s.Keypath)
                ? new SftpClient(s.Host, s.Port, s.Username, password)
                : new SftpClient(s.Host, s.Port, s.Username, new PrivateKeyFile(s.Keypath, SecretStore.Get(FtpSettings.PassphraseKey)));
            client.Connect();
            var folder = string.Empty;
            // For sub "a/b" this checks "a/" and then "a/b/", creating each level that is missing
            // before the upload.
            foreach (var part in sub.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                folder += part + "/";
                if (!client.Exists(folder)) client.CreateDirectory(folder);
            }
            // The third argument lets an existing file with the same path be overwritten.
            client.UploadFile(stream, path, true);
        }
        else
        {
            using var client = new FtpClient(s.Host, s.Username, password, s.Port);
            // FTP uses no encryption; FTPS uses implicit or explicit mode as set.
            client.Config.EncryptionMode = s.Protocol == FtpProtocol.FTP ? FtpEncryptionMode.None
                : s.FtpsEncryption == FtpsEncryption.Implicit ? FtpEncryptionMode.Implicit : FtpEncryptionMode.Explicit;
            // IsActive picks FluentFTP's automatic active mode, otherwise automatic passive mode.
            client.Config.DataConnectionType = s.IsActive ? FtpDataConnectionType.AutoActive : FtpDataConnectionType.AutoPassive;
            client.Connect();
            // The final argument makes FluentFTP create missing folders; any status other than
            // Success becomes an exception and so a failed result.
            if (client.UploadStream(stream, path, FtpRemoteExists.Overwrite, true) != FtpStatus.Success)
            {
                throw new IOException($"The server did not take {path}.");
            }
        }

        // "my shot.png" becomes "my%20shot.png", or "my%20shot" when the extension is dropped.
        var name = Uri.EscapeDataString(s.HttpHomePathNoExtension ? Path.GetFileNameWithoutExtension(fileName) : fileName);
        if (string.IsNullOrWhiteSpace(s.HttpHomePath))
        {
            // With no home path the address is BrowserProtocol, then Host, then "/a/b/" when sub
            // is set, then the name.
            return $"{s.BrowserProtocol}{s.Host}/{(sub.Length > 0 ? sub + "/" : string.Empty)}{name}";
        }

        // "%host" becomes the account's host; trailing slashes are trimmed so exactly one "/"
        // precedes what follows.
        var home = s.HttpHomePath.Replace("%host", s.Host).TrimEnd('/');
        // A home path with its own scheme is used as is, otherwise BrowserProtocol is put in
        // front; the sub-folder is added only when the option is on and sub is not empty.
        return (home.Contains("://") ? home : s.BrowserProtocol + home)
               + (s.HttpHomePathAutoAddSubFolderPath && sub.Length > 0 ? "/" + sub : string.Empty) + "/" + name;
    }
}
