/*
 * One parsed XML file, with its name and its path inside the group.
 */
using System.Xml.Linq;

namespace XmlMapper.Dto
{
    public interface IXmlMap
    {
        string Name { get; }

        string Path { get; }

        XDocument Document { get; }
    }
}
