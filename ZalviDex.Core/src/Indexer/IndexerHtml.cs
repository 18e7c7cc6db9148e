/*
 * Turns a scanned FolderInfo tree into a single HTML document string. Write builds the head and
 * the style, then WriteFolder recurses through the tree. Each folder gets a heading, followed by a
 * list of its files and then a nested div for each subfolder. Every name goes through HtmlEncode,
 * and sizes are added only when Settings.ShowSizeInfo is on.
 */
using System.Net;
using System.Text;

namespace ZalviDex.Indexer
{
    /// <summary>
    /// Writes the index as an HTML page: a heading and a file list per folder, styled by the built-in or a custom CSS file.
    /// </summary>
    public class IndexerHtml : FolderIndexer
    {
        private const string DefaultCss =
            "body{font-family:sans-serif;margin:16px;background:#fafafa;color:#222}" +
            "h1,h2,h3,h4,h5,h6{margin:8px 0 4px;font-size:1em;background:#e8eef5;padding:4px 8px;border-radius:4px}" +
            "h1{font-size:1.3em}.folder{margin-left:16px}ul{margin:2px 0 8px;padding-left:24px}" +
            ".size{color:#777;font-weight:normal;margin-left:6px}.footer{margin-top:16px;color:#777;font-size:.85em}";

        public IndexerHtml(IndexerSettings settings) : base(settings)
        {
        }

        protected override string Write(FolderInfo root)
        {
            // The custom style sheet is used only when it is switched on and the file exists.
            // Otherwise the built-in CSS applies, so a missing file does not stop the index from
            // being written. The CSS goes into the style element without any encoding.
            var css = Settings.UseCustomCss && File.Exists(Settings.CustomCssFilePath)
                ? File.ReadAllText(Settings.CustomCssFilePath)
                : DefaultCss;
            var builder = new StringBuilder();
            builder.AppendLine("<!DOCTYPE html>");
            builder.AppendLine("<html>");
            builder.AppendLine("<head>");
            builder.AppendLine("<meta charset=\"utf-8\">");
            builder.AppendLine($"<title>{Encode(root.Name)}</title>");
            builder.AppendLine($"<style>{css}</style>");
            builder.AppendLine("</head>");
            builder.AppendLine("<body>");
            // The root starts at level 1, so it gets h1, and each level of subfolders goes one
            // heading number deeper.
            WriteFolder(builder, root, 1);
            if (Settings.AddFooter)
            {
                builder.AppendLine($"<div class=\"footer\">{Encode(GetFooterText())}</div>");
            }
            builder.AppendLine("</body>");
            builder.AppendLine("</html>");
            return builder.ToString();
        }

        private void WriteFolder(StringBuilder builder, FolderInfo folder, int level)
        {
            // HTML only has h1 through h6, so deeper levels all share h6. For example, level 8 is
            // written as h6, and only the nested divs still show how deep the folder is.
            var heading = Math.Min(level, 6);
            builder.AppendLine($"<h{heading}>{Encode(GetDisplayName(folder))}{GetSizeSpan(folder.Size)}</h{heading}>");
            if (folder.Files.Count > 0)
            {
                builder.AppendLine("<ul>");
                foreach (var file in folder.Files)
                {
                    builder.AppendLine($"<li>{Encode(file.Name)}{GetSizeSpan(file.Length)}</li>");
                }
                builder.AppendLine("</ul>");
            }
            foreach (var subfolder in folder.Folders)
            {
                // The default CSS gives .folder a left margin, so each nesting level is indented
                // by a further 16px.
                builder.AppendLine("<div class=\"folder\">");
                WriteFolder(builder, subfolder, level + 1);
                builder.AppendLine("</div>");
            }
        }

        /// <summary>
        /// When sizes are switched off this returns an empty string, so headings and list items
        /// carry just the name.
        /// </summary>
        private string GetSizeSpan(long size) =>
            Settings.ShowSizeInfo ? $"<span class=\"size\">({Encode(GetSizeText(size))})</span>" : string.Empty;

        /// <summary>
        /// The encoding escapes characters such as &lt;, &gt; and &amp;, so a file or folder name
        /// that contains them shows as text and not as markup.
        /// </summary>
        private static string Encode(string text) => WebUtility.HtmlEncode(text);
    }
}
