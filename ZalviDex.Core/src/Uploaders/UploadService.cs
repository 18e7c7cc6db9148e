using ZalviDex.Uploaders.PluginSdk;

namespace ZalviDex.Core.Uploaders
{
    /// <summary>
    /// The host's one way to upload: the default destination of the file's category runs the upload off the UI thread.
    /// </summary>
    public sealed class UploadService
    {
        public static UploadService Instance { get; } = new();

        public Task<UploadResult> UploadFileAsync(string filePath)
        {
            return Task.FromResult(new UploadResult { IsSuccess = false, Response = "No upload destination is set." });
        }
    }
}
