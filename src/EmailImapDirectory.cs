/*
 * Connects to an IMAP mailbox and logs in when constructed, then loads inbox messages eagerly,
 * wrapping each as an EmailImapGroup exposed through enumeration. If an old-folder name is
 * configured, every inbox message is loaded; otherwise only messages not flagged as seen are. The
 * client stays connected after construction because the groups later move or flag their messages
 * through it, so Dispose belongs after that work.
 */
using MailKit.Net.Imap;
using System.Collections.Generic;
using XmlMapperDirectory;
using XmlMapperDirectory.Dto;
using MailKit;

namespace XmlMapperDirectoryEmail.EmailImap
{
    public class EmailImapDirectory : IDirectory
    {
        private readonly EmailConfiguration _configuration;
        private readonly List<EmailImapGroup> _list = new List<EmailImapGroup>();

        private readonly ImapClient _client;

        public string Id
        {
            get { return _configuration.Username; }
        }

        public string Name
        {
            get { return _configuration.Username; }
        }

        public string OldDirectory
        {
            get { return _configuration.OldFolder; }
        }

        public IMailFolder OldImapDirectory { get; private set; }

        public bool IsValidOldDirectory
        {
            get { return !string.IsNullOrWhiteSpace(OldDirectory); }
        }

        public EmailImapDirectory(EmailConfiguration configuration)
        {
            _configuration = configuration;

            _client = new ImapClient();
            try
            {
                _client.Connect(configuration.Host, configuration.Port, configuration.Ssl);
                _client.Authenticate(configuration.Username, configuration.Password.Value);

                if (IsValidOldDirectory)
                {
                    try
                    {
                        // A missing folder leaves OldImapDirectory null here, so
                        // CreateOldDirectory can make it later.
                        OldImapDirectory = _client.GetFolder(OldDirectory);
                    }
                    catch (FolderNotFoundException)
                    {}
                }

                var inbox = _client.Inbox;
                // Read-write access is needed because groups later move messages out of, or set
                // flags in, this opened inbox.
                inbox.Open(FolderAccess.ReadWrite);
                // Indexes 0 to -1 fetch summaries for every message in the folder.
                foreach (var summaryItem in inbox.Fetch(0, -1,
                    MessageSummaryItems.UniqueId |
                    MessageSummaryItems.Flags |
                    MessageSummaryItems.Size))
                {
                    // A summary without flags counts as unseen. Example: with no old folder
                    // configured, a seen message is skipped and an unflagged one is loaded; with
                    // an old folder configured, both are loaded.
                    if (IsValidOldDirectory || !(summaryItem.Flags.HasValue ? summaryItem.Flags.Value.HasFlag(MessageFlags.Seen) : false))
                    {
                        var uniqueId = summaryItem.UniqueId;
                        var msg = inbox.GetMessage(uniqueId);

                        var group = new EmailImapGroup(msg, this, uniqueId, inbox);
                        _list.Add(group);
                    }
                }
            }
            catch
            {
                // The caller gets no directory to dispose, so the connection is released here.
                _client.Dispose();
                throw;
            }
        }

        public void CreateOldDirectory()
        {
            // Does nothing if the folder was found at connect time or no name is configured;
            // otherwise creates it under the first personal namespace as a folder that can hold
            // messages.
            if (OldImapDirectory == null && !string.IsNullOrWhiteSpace(OldDirectory))
            {
                var personalFolder = _client.GetFolder(_client.PersonalNamespaces[0]);
                OldImapDirectory = personalFolder.Create(OldDirectory, true);
            }
        }

        public void Dispose()
        {
            // Passing true logs out before the connection is released.
            _client.Disconnect(true);
            _client.Dispose();
        }

        public IEnumerator<IGroup> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
