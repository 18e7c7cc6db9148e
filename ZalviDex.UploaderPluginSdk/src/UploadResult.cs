namespace ZalviDex.Uploaders.PluginSdk
{
    /// <summary>
    /// What an uploader returns: success, the URL of the uploaded file and the server's response or error text.
    /// </summary>
    public class UploadResult
    {
        public bool IsSuccess { get; set; }
        public string URL { get; set; } = string.Empty;
        public string Response { get; set; } = string.Empty;
        public string ThumbnailURL { get; set; } = string.Empty;
        public string DeletionURL { get; set; } = string.Empty;
    }
}
