/*
 * Writes a FolderInfo tree as plain text lines, one line per folder and one per file. Subfolders
 * come before the folder's own files, and files are indented one level deeper than their folder.
 * The footer line follows the whole tree.
 */
using System.Text;

namespace ZalviDex.Indexer
{
    /// <summary>
    /// Writes the index as indented plain text: each level repeats the indentation text once.
    /// </summary>
    public class IndexerText : FolderIndexer
    {
        public IndexerText(IndexerSettings settings) : base(settings)
        {
        }

        protected override string Write(FolderInfo root)
        {
            var builder = new StringBuilder();
            // The root is at level 0, so its line has no indentation.
            WriteFolder(builder, root, 0);
            if (Settings.AddFooter)
            {
                builder.AppendLine(GetFooterText());
            }
            return builder.ToString();
        }

        private void WriteFolder(StringBuilder builder, FolderInfo folder, int level)
        {
            builder.AppendLine(Indent(level) + GetDisplayName(folder) + GetSizeSuffix(folder.Size));
            foreach (var subfolder in folder.Folders)
            {
                WriteFolder(builder, subfolder, level + 1);
            }
            foreach (var file in folder.Files)
            {
                // Each file is one level deeper than its folder. With the default indentation
                // "|___", a file in a first-level subfolder starts with "|___|___".
                builder.AppendLine(Indent(level + 1) + file.Name + GetSizeSuffix(file.Length));
            }
            if (Settings.AddEmptyLineAfterFolders)
            {
                // The empty line follows each folder's whole subtree, nested folders included.
                builder.AppendLine();
            }
        }

        private string Indent(int level) => string.Concat(Enumerable.Repeat(Settings.IndentationText, level));

        private string GetSizeSuffix(long size) => Settings.ShowSizeInfo ? $" [{GetSizeText(size)}]" : string.Empty;
    }
}
