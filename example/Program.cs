/*
 * Builds the IMAP settings from the command-line arguments, opens the mailbox as a directory of
 * groups, and for each group prints the path and root element of every XML file and the path and
 * message of every unreadable one. It then archives that group. CreateOldDirectory runs before
 * enumeration, so the archive folder is in place before any group is moved.
 */
using System;
using XmlMapperDirectory.Dto;
using XmlMapperDirectoryEmail.EmailImap;

namespace Example
{
    /// <summary>
    /// Does the larger program's part: reads the mailbox, prints each group and archives it.
    /// Arguments: HOST PORT USER PASSWORD [OLDFOLDER].
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Fewer than four arguments throws IndexOutOfRangeException, and a non-numeric port
            // makes int.Parse throw. Ssl is never set, so it keeps its default of false.
            var configuration = new EmailConfiguration
            {
                Host = args[0],
                Port = int.Parse(args[1]),
                Username = args[2],
                Password = new Password { Value = args[3] },
                OldFolder = args.Length > 4 ? args[4] : null
            };
            // The using block disposes the directory even when a step inside throws.
            using (var directory = new EmailImapDirectory(configuration))
            {
                directory.CreateOldDirectory();
                foreach (var group in directory)
                {
                    Console.WriteLine("group " + group.Id);
                    foreach (var file in group.FilesToEnumerate)
                    {
                        Console.WriteLine("  file " + file.Path + ": <" + file.Document.Root.Name + ">");
                    }
                    foreach (var error in group.Errors)
                    {
                        Console.WriteLine("  error " + error.Item1 + ": " + error.Item2.Message);
                    }
                    // The group is moved only after both of its lists have been printed.
                    group.MoveToOldDirectory();
                }
            }
        }
    }
}
