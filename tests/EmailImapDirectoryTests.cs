/*
 * Integration tests for EmailImapDirectory against a local IMAP server on port 10143. Each test
 * first appends messages through a separate MailKit client. It then opens the directory and checks
 * which groups, files and errors it yields. The tests also check how archiving, with and without
 * an archive folder, changes what the next open returns, and that connections are closed.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using Xunit;
using XmlMapperDirectory.Dto;
using XmlMapperDirectoryEmail.EmailImap;

namespace XmlMapperDirectoryEmail.Tests
{
    /// <summary>
    /// Runs against the Dovecot server that imap/start starts; each test logs in as a new user,
    /// which gets an empty mailbox of its own.
    /// </summary>
    public class EmailImapDirectoryTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets a new
        /// 32-digit user name.
        /// </summary>
        private readonly string _user = Guid.NewGuid().ToString("N");

        [Fact]
        public void ReadsPlainZippedAndForwardedAttachmentsAndKeepsUnreadableOnesAsErrors()
        {
            // The forwarded message carries c.xml, which should come back under the path
            // fwd.eml/c.xml built with Path.Combine.
            var forwarded = new BodyBuilder();
            forwarded.Attachments.Add("c.xml", Encoding.UTF8.GetBytes("<c/>"));
            var forwardedPart = new MessagePart { Message = new MimeMessage { Body = forwarded.ToMessageBody() } };
            forwardedPart.ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) { FileName = "fwd.eml" };

            var zip = new MemoryStream();
            // The archive writes its central directory only when disposed, so zip.ToArray further
            // down runs after this block.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                // A folder entry, which the reader must skip without adding a file or an error.
                archive.CreateEntry("sub/");
                foreach (var entry in new[] { "sub/bad.txt", "sub/b.xml" })
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                    {
                        writer.Write(entry.EndsWith(".xml") ? "<b/>" : "not xml");
                    }
                }
            }

            var body = new BodyBuilder();
            body.Attachments.Add("a.xml", Encoding.UTF8.GetBytes("<a/>"));
            // The upper-case extension checks that zip detection ignores case.
            body.Attachments.Add("B.ZIP", zip.ToArray());
            body.Attachments.Add(forwardedPart);
            body.Attachments.Add("d.txt", Encoding.UTF8.GetBytes("not xml"));
            // Named like a zip but not one, so opening it fails as a whole and gives a single
            // error.
            body.Attachments.Add("e.zip", Encoding.UTF8.GetBytes("not a zip"));
            Append(body, MessageFlags.None);

            // A blank archive folder selects the mode that marks messages Seen instead of moving
            // them.
            using (var directory = Open(" "))
            {
                var group = Assert.Single(directory);
                Assert.Equal(new[] { "a.xml", "sub/b.xml", Path.Combine("fwd.eml", "c.xml") }, group.FilesToEnumerate.Select(f => f.Path));
                Assert.Equal(new[] { "a", "b", "c" }, group.FilesToEnumerate.Select(f => f.Document.Root.Name.LocalName));
                // Errors keep attachment order: sub/bad.txt comes first because B.ZIP is read
                // before d.txt and e.zip.
                Assert.Equal(new[] { "sub/bad.txt", "d.txt", "e.zip" }, group.Errors.Select(e => e.Item1));
            }
        }

        [Fact]
        public void WithoutArchiveFolderTakesUnseenMessagesAndMarksThemSeen()
        {
            // Only the unseen message should form a group in this mode.
            Append(new BodyBuilder { TextBody = "seen" }, MessageFlags.Seen);
            Append(new BodyBuilder { TextBody = "new" }, MessageFlags.None);

            // Reading alone must leave the message unseen.
            using (var directory = Open(" "))
            {
                Assert.Single(directory);
            }
            using (var directory = Open(" "))
            {
                Assert.Single(directory).MoveToOldDirectory();
            }
            using (var directory = Open(" "))
            {
                // Both messages are now Seen, so no group is left.
                Assert.Empty(directory);
            }
        }

        [Fact]
        public void WithArchiveFolderCreatesItMovesEveryMessageThereAndCloses()
        {
            // With an archive folder, even an already Seen message is taken.
            Append(new BodyBuilder { TextBody = "seen" }, MessageFlags.Seen);

            using (var directory = Open("Archive"))
            {
                directory.CreateOldDirectory();
                Assert.Single(directory).MoveToOldDirectory();
            }
            // The directory is declared outside the using block so the test can still reach its
            // folder after disposal.
            var again = Open("Archive");
            using (again)
            {
                Assert.Empty(again);
                // The count of 1 shows that the message moved to the archive rather than being
                // dropped.
                again.OldImapDirectory.Open(FolderAccess.ReadOnly);
                Assert.Equal(1, again.OldImapDirectory.Count);
            }
            // Disposing closes the connection, so the folder can no longer be used.
            Assert.ThrowsAny<InvalidOperationException>(() => again.OldImapDirectory.Open(FolderAccess.ReadOnly));

            // A failed login leaves no directory to dispose, so it must close its own connection.
            var connections = OpenConnections();
            // The constructor itself throws on a bad login.
            Assert.Throws<AuthenticationException>(() => Open(" ", "wrong"));
            // An equal count shows the failed login left no established connection behind.
            Assert.Equal(connections, OpenConnections());
        }

        /// <summary>
        /// Uses the same password that Append logs in with.
        /// </summary>
        private EmailImapDirectory Open(string oldFolder, string password = "secret")
        {
            return new EmailImapDirectory(new EmailConfiguration
            {
                Host = "127.0.0.1",
                Port = 10143,
                Username = _user,
                Password = new Password { Value = password },
                OldFolder = oldFolder
            });
        }

        /// <summary>
        /// Counts every established TCP connection on the machine to port 10143, not only this
        /// test's.
        /// </summary>
        private static int OpenConnections()
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Count(c => c.RemoteEndPoint.Port == 10143 && c.State == TcpState.Established);
        }

        /// <summary>
        /// Appends a message made only of the given body, with the given flags, to the test user's
        /// Inbox over a plain connection.
        /// </summary>
        private void Append(BodyBuilder body, MessageFlags flags)
        {
            using (var client = new ImapClient())
            {
                client.Connect("127.0.0.1", 10143, false);
                client.Authenticate(_user, "secret");
                client.Inbox.Append(new MimeMessage { Body = body.ToMessageBody() }, flags);
                // Passing true sends a logout before the connection is closed.
                client.Disconnect(true);
            }
        }
    }
}
