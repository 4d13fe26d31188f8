using System.IO;
using System.Xml.Linq;

namespace XmlMapper.Dto
{
    public class TextXmlMap : IXmlMap
    {
        public string Name { get; private set; }

        public string Path { get; private set; }

        public XDocument Document { get; private set; }

        public TextXmlMap(Stream stream, string name, string path)
        {
            Name = name;
            Path = path;
            // Parsed here because callers close the stream right after; a file that is not XML
            // throws, and the caller records it as an error.
            Document = XDocument.Load(stream);
        }
    }
}
