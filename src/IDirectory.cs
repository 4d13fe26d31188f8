/*
 * A source of groups that can be enumerated and disposed once finished.
 */
using System;
using System.Collections.Generic;

namespace XmlMapperDirectory
{
    public interface IDirectory : IEnumerable<IGroup>, IDisposable
    {
        string Id { get; }

        string Name { get; }

        void CreateOldDirectory();
    }
}
