namespace ZalviDex.Uploaders
{
    public enum GenericFileType
    {
        Image,
        Text,
        File
    }

    /// <summary>
    /// A file type and the destination it goes to.
    /// </summary>
    public class UploadMethod
    {
        public GenericFileType FileType { get; set; }
        public string Destination { get; set; } = string.Empty;
    }
}
