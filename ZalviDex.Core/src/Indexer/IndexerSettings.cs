namespace ZalviDex.Indexer
{
    /// <summary>
    /// The output formats of a folder index.
    /// </summary>
    public enum IndexerOutput
    {
        Txt,
        Html,
        Xml,
        Json
    }

    /// <summary>
    /// Every option of a folder index: what is listed, how sizes show, and how each format is written.
    /// </summary>
    public class IndexerSettings
    {
        public IndexerOutput Output { get; set; } = IndexerOutput.Html;

        /// <summary>How many folder levels below the root are listed; 0 lists all.</summary>
        public int MaxDepthLevel { get; set; }

        public bool SkipHiddenFolders { get; set; } = true;
        public bool SkipHiddenFiles { get; set; } = true;
        public bool SkipFiles { get; set; }
        public bool IgnoreEmptyFolders { get; set; }
        public bool ShowSizeInfo { get; set; } = true;
        public bool UseBinaryUnits { get; set; }
        public bool AddFooter { get; set; } = true;

        /// <summary>Extensions separated by commas, semicolons or spaces; empty includes all files.</summary>
        public string IncludedExtensions { get; set; } = string.Empty;

        /// <summary>Extensions separated by commas, semicolons or spaces; empty excludes nothing.</summary>
        public string ExcludedExtensions { get; set; } = string.Empty;

        public string IndentationText { get; set; } = "|___";
        public bool AddEmptyLineAfterFolders { get; set; }
        public bool UseCustomCss { get; set; }
        public string CustomCssFilePath { get; set; } = string.Empty;
        public bool DisplayPathForSubfolders { get; set; }
        public bool LimitDisplayPathToRoot { get; set; } = true;
        public bool XmlUseAttributes { get; set; } = true;
        public bool CreateParseableJson { get; set; } = true;
    }
}
