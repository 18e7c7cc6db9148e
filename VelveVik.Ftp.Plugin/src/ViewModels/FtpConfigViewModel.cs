/*
 * Binds the FTP settings view straight to the uploader's FtpSettings object: every property reads
 * from it and writes into it through SetProperty's callback overload, so no copy has to be applied
 * back. The password and passphrase go to the secret store instead and raise no change
 * notifications. Changing the protocol or FTPS mode can move the port through SetDefaultPort and,
 * for the protocol, re-announces IsFtps and IsSftp. Refresh re-announces every property after the
 * object is changed from outside.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZalviDex.Common;

namespace VelveVik.Ftp.Plugin.ViewModels;

/// <summary>
/// Edits the uploader's settings in place; the password and passphrase go to the secret store.
/// </summary>
public partial class FtpConfigViewModel : ObservableObject
{
    /// <summary>
    /// Not a copy: it is the uploader's own instance, which also saves it.
    /// </summary>
    private readonly FtpSettings _settings;

    public FtpConfigViewModel(FtpSettings settings)
    {
        _settings = settings;
    }

    public IReadOnlyList<FtpProtocol> Protocols { get; } = Enum.GetValues<FtpProtocol>();
    public IReadOnlyList<string> BrowserProtocols { get; } = new[] { "http://", "https://", "ftp://", "ftps://" };
    public IReadOnlyList<FtpsEncryption> FtpsEncryptions { get; } = Enum.GetValues<FtpsEncryption>();

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// SetProperty compares old and new values and, only when they differ, runs the callback on the
    /// settings object and raises PropertyChanged.
    /// </summary>
    public string Name { get => _settings.Name; set => SetProperty(_settings.Name, value, _settings, (s, v) => s.Name = v); }
    public string Host { get => _settings.Host; set => SetProperty(_settings.Host, value, _settings, (s, v) => s.Host = v); }
    public int Port { get => _settings.Port; set => SetProperty(_settings.Port, value, _settings, (s, v) => s.Port = v); }
    public string Username { get => _settings.Username; set => SetProperty(_settings.Username, value, _settings, (s, v) => s.Username = v); }
    public bool IsActive { get => _settings.IsActive; set => SetProperty(_settings.IsActive, value, _settings, (s, v) => s.IsActive = v); }
    public string SubFolderPath { get => _settings.SubFolderPath; set => SetProperty(_settings.SubFolderPath, value, _settings, (s, v) => s.SubFolderPath = v); }
    public string BrowserProtocol { get => _settings.BrowserProtocol; set => SetProperty(_settings.BrowserProtocol, value, _settings, (s, v) => s.BrowserProtocol = v); }
    public string HttpHomePath { get => _settings.HttpHomePath; set => SetProperty(_settings.HttpHomePath, value, _settings, (s, v) => s.HttpHomePath = v); }
    public bool HttpHomePathAutoAddSubFolderPath { get => _settings.HttpHomePathAutoAddSubFolderPath; set => SetProperty(_settings.HttpHomePathAutoAddSubFolderPath, value, _settings, (s, v) => s.HttpHomePathAutoAddSubFolderPath = v); }
    public bool HttpHomePathNoExtension { get => _settings.HttpHomePathNoExtension; set => SetProperty(_settings.HttpHomePathNoExtension, value, _settings, (s, v) => s.HttpHomePathNoExtension = v); }
    public string Keypath { get => _settings.Keypath; set => SetProperty(_settings.Keypath, value, _settings, (s, v) => s.Keypath = v); }
    /// <summary>
    /// Computed from Protocol, whose setter raises their change notifications.
    /// </summary>
    public bool IsFtps => Protocol == FtpProtocol.FTPS;
    public bool IsSftp => Protocol == FtpProtocol.SFTP;

    public string Password
    {
        get => SecretStore.Get(FtpSettings.PasswordKey) ?? string.Empty;
        // Every assignment writes to the store, an empty value included.
        set => SecretStore.Set(FtpSettings.PasswordKey, value);
    }

    public string Passphrase
    {
        get => SecretStore.Get(FtpSettings.PassphraseKey) ?? string.Empty;
        set => SecretStore.Set(FtpSettings.PassphraseKey, value);
    }

    // A port still at a protocol's default follows the protocol: FTP and explicit FTPS 21, implicit FTPS 990, SFTP 22.
    public FtpProtocol Protocol
    {
        get => _settings.Protocol;
        set
        {
            // The protocol is stored first, so the port default and the IsFtps/IsSftp
            // notifications see the new value.
            if (SetProperty(_settings.Protocol, value, _settings, (s, v) => s.Protocol = v))
            {
                SetDefaultPort();
                OnPropertyChanged(nameof(IsFtps));
                OnPropertyChanged(nameof(IsSftp));
            }
        }
    }

    public FtpsEncryption FtpsEncryption
    {
        get => _settings.FtpsEncryption;
        set
        {
            // For plain FTP the mode does not affect the port: SetDefaultPort still picks 21.
            if (SetProperty(_settings.FtpsEncryption, value, _settings, (s, v) => s.FtpsEncryption = v))
            {
                SetDefaultPort();
            }
        }
    }

    /// <summary>
    /// Tells the view that the settings were replaced.
    /// </summary>
    public void Refresh() => OnPropertyChanged(string.Empty);

    private void SetDefaultPort()
    {
        // Only a port of 21, 22 or 990 is treated as a default, so a custom port such as 2121
        // survives a protocol change. Switching to implicit FTPS turns 21 into 990, and then to
        // SFTP turns 990 into 22.
        if (Port is 21 or 22 or 990)
        {
            // Assigning through Port stores the new value and raises its change notification.
            Port = IsSftp ? 22 : IsFtps && FtpsEncryption == FtpsEncryption.Implicit ? 990 : 21;
        }
    }
}
