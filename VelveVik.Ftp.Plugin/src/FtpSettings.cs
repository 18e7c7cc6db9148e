namespace VelveVik.Ftp.Plugin;

public enum FtpProtocol
{
    FTP,
    FTPS,
    SFTP
}

public enum FtpsEncryption
{
    Explicit,
    Implicit
}

/// <summary>
/// The account the plugin uploads to, kept as Ftp.json in the host's plugin settings folder; the password and key
/// passphrase are in the host's secret store.
/// </summary>
public sealed class FtpSettings
{
    public const string PasswordKey = "Ftp.Password";
    public const string PassphraseKey = "Ftp.Passphrase";

    public string Name { get; set; } = "FTP Account";
    public FtpProtocol Protocol { get; set; }
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 21;
    public string Username { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public string SubFolderPath { get; set; } = string.Empty;
    public string BrowserProtocol { get; set; } = "http://";
    public string HttpHomePath { get; set; } = string.Empty;
    public bool HttpHomePathAutoAddSubFolderPath { get; set; } = true;
    public bool HttpHomePathNoExtension { get; set; }
    public FtpsEncryption FtpsEncryption { get; set; }
    public string Keypath { get; set; } = string.Empty;
}
