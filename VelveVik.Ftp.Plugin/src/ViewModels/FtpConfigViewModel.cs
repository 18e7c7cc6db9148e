using CommunityToolkit.Mvvm.ComponentModel;
using ZalviDex.Common;

namespace VelveVik.Ftp.Plugin.ViewModels;

/// <summary>
/// Edits the uploader's settings in place; the password and passphrase go to the secret store.
/// </summary>
public partial class FtpConfigViewModel : ObservableObject
{
    private readonly FtpSettings _s;

    public FtpConfigViewModel(FtpSettings settings)
    {
        _s = settings;
    }

    public IReadOnlyList<FtpProtocol> Protocols { get; } = Enum.GetValues<FtpProtocol>();
    public IReadOnlyList<string> BrowserProtocols { get; } = new[] { "http://", "https://", "ftp://", "ftps://" };
    public IReadOnlyList<FtpsEncryption> FtpsEncryptions { get; } = Enum.GetValues<FtpsEncryption>();

    [ObservableProperty]
    private string? _statusMessage;

    public string Name { get => _s.Name; set => SetProperty(_s.Name, value, _s, (s, v) => s.Name = v); }
    public string Host { get => _s.Host; set => SetProperty(_s.Host, value, _s, (s, v) => s.Host = v); }
    public int Port { get => _s.Port; set => SetProperty(_s.Port, value, _s, (s, v) => s.Port = v); }
    public string Username { get => _s.Username; set => SetProperty(_s.Username, value, _s, (s, v) => s.Username = v); }
    public bool IsActive { get => _s.IsActive; set => SetProperty(_s.IsActive, value, _s, (s, v) => s.IsActive = v); }
    public string SubFolderPath { get => _s.SubFolderPath; set => SetProperty(_s.SubFolderPath, value, _s, (s, v) => s.SubFolderPath = v); }
    public string BrowserProtocol { get => _s.BrowserProtocol; set => SetProperty(_s.BrowserProtocol, value, _s, (s, v) => s.BrowserProtocol = v); }
    public string HttpHomePath { get => _s.HttpHomePath; set => SetProperty(_s.HttpHomePath, value, _s, (s, v) => s.HttpHomePath = v); }
    public bool HttpHomePathAutoAddSubFolderPath { get => _s.HttpHomePathAutoAddSubFolderPath; set => SetProperty(_s.HttpHomePathAutoAddSubFolderPath, value, _s, (s, v) => s.HttpHomePathAutoAddSubFolderPath = v); }
    public bool HttpHomePathNoExtension { get => _s.HttpHomePathNoExtension; set => SetProperty(_s.HttpHomePathNoExtension, value, _s, (s, v) => s.HttpHomePathNoExtension = v); }
    public string Keypath { get => _s.Keypath; set => SetProperty(_s.Keypath, value, _s, (s, v) => s.Keypath = v); }
    public bool IsFtps => Protocol == FtpProtocol.FTPS;
    public bool IsSftp => Protocol == FtpProtocol.SFTP;

    public string Password
    {
        get => SecretStore.Get(FtpSettings.PasswordKey) ?? string.Empty;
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
        get => _s.Protocol;
        set
        {
            if (SetProperty(_s.Protocol, value, _s, (s, v) => s.Protocol = v))
            {
                SetDefaultPort();
                OnPropertyChanged(nameof(IsFtps));
                OnPropertyChanged(nameof(IsSftp));
            }
        }
    }

    public FtpsEncryption FtpsEncryption
    {
        get => _s.FtpsEncryption;
        set
        {
            if (SetProperty(_s.FtpsEncryption, value, _s, (s, v) => s.FtpsEncryption = v))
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
        if (Port is 21 or 22 or 990)
        {
            Port = IsSftp ? 22 : IsFtps && FtpsEncryption == FtpsEncryption.Implicit ? 990 : 21;
        }
    }
}
