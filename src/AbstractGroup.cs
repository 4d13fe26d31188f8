/*
 * Base class for groups: it holds the list of parsed XML files and the list of failures, which
 * subclasses fill, and exposes both only as enumerables. Moving a group out of the next run is
 * left to each subclass. The helpers let a subclass recognise a zip attachment by its name and
 * unpack it into the same two lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using XmlMapper.Dto;

namespace XmlMapperDirectory
{
    public abstract class AbstractGroup : IGroup
    {
        protected readonly List<IXmlMap> FilesToEnumerateMutable = new List<IXmlMap>();
        /// <summary>
        /// Each error holds the failing path, its exception and an IXmlMap, which ExtractZipFiles
        /// sets to null.
        /// </summary>
        protected readonly List<Tuple<string, Exception, IXmlMap>> ErrorsMutable = new List<Tuple<string, Exception, IXmlMap>>();

        public string Id { get; protected set; }

        public IDirectory Directory { get; protected set; }

        public IEnumerable<IXmlMap> FilesToEnumerate
        {
            get { return FilesToEnumerateMutable; }
        }

        public IEnumerable<Tuple<string, Exception, IXmlMap>> Errors
        {
            get { return ErrorsMutable; }
        }

        public abstract void MoveToOldDirectory();

        /// <summary>
        /// The match ignores case, so "B.ZIP" counts as a zip; a null name gives false.
        /// </summary>
        protected static bool IsZipFile(string fileName)
        {
            return fileName != null && fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds each file of the zip; one that fails is kept as an error and the others are still read.
        /// </summary>
        protected void ExtractZipFiles(Stream stream)
        {
            // Disposing the archive also closes the stream. A stream that is not a zip throws
            // here, outside the per-entry catch, so the exception reaches the caller.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
            {
                foreach (var entry in archive.Entries)
                {
                    // A folder entry has an empty name and is no file.
                    if (entry.Name.Length == 0)
                    {
                        continue;
                    }
                    try
                    {
                        using (var entryStream = entry.Open())
                        {
                            // An entry that is not XML makes TextXmlMap throw, so it never reaches
                            // the file list.
                            FilesToEnumerateMutable.Add(new TextXmlMap(entryStream, entry.Name, entry.FullName));
                        }
                    }
                    catch (Exception e)
                    {
                        // A typed local lets Tuple.Create infer IXmlMap as the third type
                        // argument, which a bare null literal would not allow.
                        IXmlMap xmlMap = null;
                        ErrorsMutable.Add(Tuple.Create(entry.FullName, e, xmlMap));
                    }
                }
            }
        }
    }
}
