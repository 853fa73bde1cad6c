// Does the host's part: creates the plug-in, initializes it and browses the repository with its token.
// Usage: mono Example.exe <repository url> <user> <password> <project> [<file key> [<revision>]]
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Branonor.SpiraTest.PlugIns;
using Branonor.SpiraTest.PlugIns.TfsProvider;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Exits with 2 on too few arguments, 1 when any call throws, and 0 otherwise.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Usage: Example.exe <repository url> <user> <password> <project> [<file key> [<revision>]]");
                return 2;
            }
            try
            {
                EventLog eventLog = new EventLog("Application", ".", "TfsProvider");
                IVersionControlPlugIn plugIn = new VersionControlPlugIn();
                // Every later call needs this token. An unreachable repository or unknown project
                // throws the authentication exception here, which the catch prints.
                object token = plugIn.Initialize(args[0], new NetworkCredential(args[1], args[2]), null, eventLog, args[3], null, null, null, null);

                // An empty parent key starts the tree at the project's folder, as the tests show.
                PrintFolders(plugIn, token, "", 0);

                Console.WriteLine("Revisions:");
                foreach (VersionControlRevision revision in plugIn.RetrieveRevisions(token, "", true, null))
                {
                    Console.WriteLine("  " + revision.Name + "  " + revision.Author + "  " + revision.UpdateDate.ToString("yyyy-MM-dd HH:mm") + "  " + revision.Message);
                    foreach (VersionControlFile file in plugIn.RetrieveFilesForRevision(token, revision.RevisionKey, "Name", true, null))
                    {
                        Console.WriteLine("    " + file.Action + " " + file.FileKey);
                    }
                    foreach (VersionControlRevisionAssociation association in plugIn.RetrieveAssociationsForRevision(token, revision.RevisionKey))
                    {
                        Console.WriteLine("    tag " + association.ArtifactTypePrefix + ":" + association.ArtifactId);
                    }
                }

                if (args.Length > 4)
                {
                    // Without a sixth argument the revision key is null, which opens the latest
                    // version.
                    VersionControlFileStream stream = plugIn.OpenFile(token, args[4], args.Length > 5 ? args[5] : null);
                    Console.WriteLine("Text of " + args[4] + (args.Length > 5 ? " at revision " + args[5] : "") + ":");
                    Console.WriteLine(new StreamReader(stream.DataStream).ReadToEnd());
                    // CloseFile deletes the local copy at LocalPath, as the tests check, so it
                    // must come after the read.
                    plugIn.CloseFile(stream);
                }
                return 0;
            }
            catch (Exception exception)
            {
                // Only the outer type and message are printed, so a cause the plug-in wraps as the
                // inner exception is not shown.
                Console.Error.WriteLine(exception.GetType().Name + ": " + exception.Message);
                return 1;
            }
        }

        /// <summary>
        /// Walks depth first: a folder, then its files by name, then its subfolders one level
        /// deeper. At depth 2 a folder line gets four spaces of indent and its files six.
        /// </summary>
        private static void PrintFolders(IVersionControlPlugIn plugIn, object token, string parentFolderKey, int depth)
        {
            foreach (VersionControlFolder folder in plugIn.RetrieveFolders(token, parentFolderKey))
            {
                string indent = new string(' ', depth * 2);
                Console.WriteLine(indent + folder.Name + "/");
                foreach (VersionControlFile file in plugIn.RetrieveFilesByFolder(token, folder.FolderKey, "Name", true, null))
                {
                    // Size is in kilobytes, and Revision is the id of the changeset that last
                    // changed the file.
                    Console.WriteLine(indent + "  " + file.Name + "  r" + file.Revision + "  " + file.Author + "  " + file.LastUpdated.ToString("yyyy-MM-dd HH:mm") + "  " + file.Size + " KB");
                }
                PrintFolders(plugIn, token, folder.FolderKey, depth + 1);
            }
        }
    }
}
