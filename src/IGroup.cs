using System;
using System.Collections.Generic;
using XmlMapper.Dto;

namespace XmlMapperDirectory
{
    /// <summary>
    /// One unit of work from a directory: its XML files, the files that could not be read, and the
    /// step that takes it out of the next run.
    /// </summary>
    public interface IGroup
    {
        string Id { get; }

        IEnumerable<IXmlMap> FilesToEnumerate { get; }

        IEnumerable<Tuple<string, Exception, IXmlMap>> Errors { get; }

        void MoveToOldDirectory();
    }
}
