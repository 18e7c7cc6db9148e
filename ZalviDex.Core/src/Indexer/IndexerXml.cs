/*
 * Writes a FolderInfo tree as an indented XML document, as nested Folder elements with a File
 * element for each file. WriteInfo adds the name and size to each element, either as attributes or
 * as child elements. The document is built as UTF-8 bytes in memory, then returned as a string.
 */
using System.Text;
using System.Xml;

namespace ZalviDex.Indexer
{
    /// <summary>
    /// Writes the index as XML: nested Folder and File elements whose name and size are attributes or child elements.
    /// </summary>
    public class IndexerXml : FolderIndexer
    {
        public IndexerXml(IndexerSettings settings) : base(settings)
        {
        }

        protected override string Write(FolderInfo root)
        {
            using var stream = new MemoryStream();
            // Without a byte order mark, the returned string does not start with an invisible BOM
            // character, and the declaration still says UTF-8.
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartDocument();
                WriteFolder(writer, root);
                if (Settings.AddFooter)
                {
                    // The footer becomes a comment after the root element, where XML allows
                    // comments, so the single root Folder element stays valid. The spaces keep the
                    // text apart from the comment delimiters.
                    writer.WriteComment($" {GetFooterText()} ");
                }
                writer.WriteEndDocument();
            }
            // The writer is disposed first, which flushes its buffer, so the stream holds the
            // complete document when it is read.
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        private void WriteFolder(XmlWriter writer, FolderInfo folder)
        {
            writer.WriteStartElement("Folder");
            // WriteInfo runs before any subfolder or file is written. Attributes have to be
            // written before an element has content, and in element mode it keeps Name and Size as
            // the first children.
            WriteInfo(writer, GetDisplayName(folder), folder.Size);
            foreach (var subfolder in folder.Folders)
            {
                WriteFolder(writer, subfolder);
            }
            foreach (var file in folder.Files)
            {
                writer.WriteStartElement("File");
                WriteInfo(writer, file.Name, file.Length);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        private void WriteInfo(XmlWriter writer, string name, long size)
        {
            if (Settings.XmlUseAttributes)
            {
                writer.WriteAttributeString("Name", name);
                if (Settings.ShowSizeInfo)
                {
                    writer.WriteAttributeString("Size", GetSizeText(size));
                }
            }
            else
            {
                writer.WriteElementString("Name", name);
                if (Settings.ShowSizeInfo)
                {
                    writer.WriteElementString("Size", GetSizeText(size));
                }
            }
        }
    }
}
