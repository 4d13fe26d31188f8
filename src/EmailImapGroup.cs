/*
 * Wraps one fetched email as a group of files. On construction it walks the message's attachments,
 * recursing into attached emails, and records each file, or passes zip archives on for extraction,
 * adding an error entry when reading fails. The Id is the IMAP unique id, and MoveToOldDirectory
 * later moves that message out of its inbox or marks it seen.
 */
using MailKit;
using MimeKit;
using System;
using System.IO;
using System.Linq;
using XmlMapper.Dto;
using XmlMapperDirectory;

namespace XmlMapperDirectoryEmail.EmailImap
{
    public class EmailImapGroup : AbstractGroup
    {
        private readonly EmailImapDirectory _directory;

        private readonly MimeMessage _message;
        private readonly UniqueId _uid;
        private readonly IMailFolder _folder;

        public EmailImapGroup(MimeMessage message, EmailImapDirectory directory, UniqueId uid, IMailFolder folder)
        {
            _directory = directory;
            Directory = directory;
            _message = message;
            _folder = folder;

            Id = uid.Id.ToString();
            _uid = uid;

            ExtractAttachments(_message, null);
        }

        /// <summary>
        /// pathPrefix is the chain of attached-message file names leading here, null at the top
        /// level.
        /// </summary>
        private void ExtractAttachments(MimeMessage message, string pathPrefix)
        {
            foreach (var mimeEntity in message.Attachments)
            {
                if (mimeEntity is MessagePart messagePart)
                {
                    // An attached email without a file name adds nothing to the prefix, since
                    // nulls are dropped.
                    var path = CombinePathNullSafe(pathPrefix, mimeEntity.ContentDisposition?.FileName);
                    ExtractAttachments(messagePart.Message, path);
                }
                else if (mimeEntity is MimePart part)
                {
                    var path = CombinePathNullSafe(pathPrefix, part.FileName);
                    try
                    {
                        if (IsZipFile(part.FileName))
                        {
                            // Attach zipped files
                            using (var stream = part.Content.Open())
                            {
                                ExtractZipFiles(stream);
                            }
                        }
                        else
                        {
                            // Attach normal files
                            using (var stream = part.Content.Open())
                            {
                                FilesToEnumerateMutable.Add(new TextXmlMap(stream, part.FileName, path));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure is recorded with its path and a null map, and the loop goes on
                        // to the next attachment.
                        IXmlMap xmlMap = null;
                        ErrorsMutable.Add(Tuple.Create(path, e, xmlMap));
                    }
                }
            }
        }

        private static string CombinePathNullSafe(params string[] values)
        {
            // Example: prefix "fwd.eml" and name "a.xml" give "fwd.eml/a.xml" with the platform
            // separator; a null prefix gives just "a.xml".
            return Path.Combine(values.Where(s => s != null).ToArray());
        }

        public override void MoveToOldDirectory()
        {
            if (_directory.IsValidOldDirectory)
            {
                // Relies on OldImapDirectory having been found at connect time or made by
                // CreateOldDirectory.
                _folder.MoveTo(_uid, _directory.OldImapDirectory);
            }
            else
            {
                // The message stays in the inbox, but once seen it is skipped when the directory
                // next loads.
                _folder.SetFlags(_uid, MessageFlags.Seen, true);
            }
        }
    }
}
