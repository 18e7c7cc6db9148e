namespace ZalviDex.Uploaders.PluginSdk
{
    /// <summary>
    /// Base of a URL shortener: the result's URL is the short link; an uploaded text is taken as the long URL.
    /// </summary>
    public abstract class URLShortener : Uploader
    {
        public abstract UploadResult ShortenURL(string url);

        public override UploadResult Upload(Stream stream, string fileName) => ShortenURL(new StreamReader(stream).ReadToEnd().Trim());
    }
}
