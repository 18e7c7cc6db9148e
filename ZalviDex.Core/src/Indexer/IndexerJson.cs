/*
 * Turns a FolderInfo tree into indented JSON, in one of two shapes chosen by CreateParseableJson.
 * Both shapes are written recursively into a single root object. The bytes are built in memory,
 * then decoded into the returned string. Sizes, when shown, are the text that GetSizeText returns
 * and not numbers.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ZalviDex.Indexer
{
    /// <summary>
    /// Writes the index as JSON. Parseable JSON gives every folder the same shape (Name, Size, Folders, Files);
    /// otherwise folder names are the keys and files are listed by name, which reads more easily.
    /// </summary>
    public class IndexerJson : FolderIndexer
    {
        public IndexerJson(IndexerSettings settings) : base(settings)
        {
        }

        protected override string Write(FolderInfo root)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                writer.WriteStartObject();
                if (Settings.CreateParseableJson)
                {
                    // In parseable mode, the root's Name, Folders and Files go straight into the
                    // outer object. In named mode, the outer object holds a single property named
                    // after the root.
                    WriteParseableFolder(writer, root);
                }
                else
                {
                    WriteNamedFolder(writer, root);
                }
                writer.WriteEndObject();
            }
            // The stream is read only after the using block has disposed the writer, which flushes
            // any bytes it still holds. Reading inside the block could return truncated JSON.
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        private void WriteParseableFolder(Utf8JsonWriter writer, FolderInfo folder)
        {
            writer.WriteString("Name", GetDisplayName(folder));
            if (Settings.ShowSizeInfo)
            {
                writer.WriteString("Size", GetSizeText(folder.Size));
            }
            // The Folders and Files arrays are always written, even when empty, so every folder
            // object has the same keys.
            writer.WriteStartArray("Folders");
            foreach (var subfolder in folder.Folders)
            {
                writer.WriteStartObject();
                WriteParseableFolder(writer, subfolder);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteStartArray("Files");
            foreach (var file in folder.Files)
            {
                writer.WriteStartObject();
                writer.WriteString("Name", file.Name);
                if (Settings.ShowSizeInfo)
                {
                    writer.WriteString("Size", GetSizeText(file.Length));
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }

        private void WriteNamedFolder(Utf8JsonWriter writer, FolderInfo folder)
        {
            // The folder's property name is the display name, plus the size in parentheses when
            // sizes are shown. Its subfolders become nested properties inside it.
            writer.WriteStartObject(GetDisplayName(folder) + GetSizeSuffix(folder.Size));
            foreach (var subfolder in folder.Folders)
            {
                WriteNamedFolder(writer, subfolder);
            }
            // Unlike the parseable shape, a folder with no files gets no Files key at all.
            if (folder.Files.Count > 0)
            {
                writer.WriteStartArray("Files");
                foreach (var file in folder.Files)
                {
                    writer.WriteStringValue(file.Name + GetSizeSuffix(file.Length));
                }
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }

        private string GetSizeSuffix(long size) => Settings.ShowSizeInfo ? $" ({GetSizeText(size)})" : string.Empty;
    }
}
