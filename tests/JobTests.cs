/*
 * Runs each job the host can ask of the plug-in against the repository file and its five
 * changesets: connecting, browsing folders, listing and showing files and revisions, opening a
 * file, reading artifact tags and logging a failure. Most tests get a token through Connect and
 * then make the job's call with it, so every expected name, key and time comes from that file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Branonor.SpiraTest.PlugIns.TfsProvider;
using Xunit;

namespace Branonor.SpiraTest.PlugIns.Tests
{
    /// <summary>
    /// One test a job of the plug-in
    /// </summary>
    public class JobTests : PlugInTest
    {
        [Fact]
        public void ConnectsToARepository()
        {
            NetworkCredential credentials = new NetworkCredential("alice", "secret");
            // Initialize gives a TfsToken that keeps the url and the very credentials object it
            // was passed. It turns the project name into its server path by putting $/ in front.
            TfsToken token = (TfsToken)this.plugIn.Initialize(RepositoryPath, credentials, null, this.eventLog, "Web", null, null, null, null);
            Assert.Equal(RepositoryPath, token.ServerUrl);
            Assert.Same(credentials, token.Credentials);
            Assert.Equal("$/Web", token.ProjectName);

            // An unknown project already fails in Initialize, with the project's server path in
            // the message.
            Exception exception = Assert.Throws<VersionControlAuthenticationException>(() => this.Connect(project: "Nope"));
            Assert.Equal("Unable to connect to TFS Team Project '$/Nope'", exception.Message);
        }

        [Fact]
        public void BrowsesTheFolderTree()
        {
            object token = this.Connect();
            // An empty parent key gives only the project's own folder, not the root's children,
            // and the project holds just the src folder.
            VersionControlFolder project = this.plugIn.RetrieveFolders(token, "").Single();
            Assert.Equal("$/Web", project.FolderKey);
            VersionControlFolder src = this.plugIn.RetrieveFolders(token, project.FolderKey).Single();
            Assert.Equal("$/Web/src", src.FolderKey);
            Assert.Equal("src", src.Name);
            Assert.Equal("img", this.plugIn.RetrieveFolder(token, "$/Web/src/img").Name);
            Assert.Equal("$/Web", this.plugIn.RetrieveParentFolderKey(token, "$/Web/src"));
            // The folder found from a file has a key ending in /, unlike the keys RetrieveFolders
            // hands out.
            VersionControlFolder folder = this.plugIn.RetrieveFolderByFile(token, "$/Web/src/Default.aspx");
            Assert.Equal("src", folder.Name);
            Assert.Equal("$/Web/src/", folder.FolderKey);
        }

        [Fact]
        public void ListsAFoldersFiles()
        {
            object token = this.Connect();
            var files = this.plugIn.RetrieveFilesByFolder(token, "$/Web/src", null, true, null);
            Assert.Equal("Default.aspx,Site.css", Names(files));
            Assert.Equal("$/Web/src/Default.aspx", files[0].FileKey);
            Assert.Equal("2", files[0].Revision);
            Assert.Equal("bob", files[0].Author);
            Assert.Equal(new DateTime(2026, 3, 4, 14, 0, 0), files[0].LastUpdated);
            // Size is in kilobytes from the byte length of the latest text, 'second text', whose
            // 11 bytes give 1.
            Assert.Equal(1, files[0].Size);
            Assert.Equal(0, files[1].Size);
            // Filters match a part of the value: 'ali' keeps Site.css and drops Default.aspx,
            // whose last change has another author.
            Assert.Equal("Site.css", Names(this.plugIn.RetrieveFilesByFolder(token, "$/Web/src", "Name", false, Filter("Author", "ali"))));
        }

        [Fact]
        public void ShowsOneFile()
        {
            object token = this.Connect();
            VersionControlFile file = this.plugIn.RetrieveFile(token, "$/Web/src/Default.aspx");
            Assert.Equal("Default.aspx", file.Name);
            Assert.Equal("$/Web/src/Default.aspx", file.FileKey);
            Assert.Equal("bob", file.Author);
            // RevisionKey holds the id of the changeset that last changed the file, as a string.
            Assert.Equal("2", file.RevisionKey);
            Assert.Equal(new DateTime(2026, 3, 4, 14, 0, 0), file.LastUpdated);
            Assert.Equal(1, file.Size);
            // A file key with no item at the latest version gives the not-found exception, not
            // null.
            Assert.Throws<VersionControlArtifactNotFoundException>(() => this.plugIn.RetrieveFile(token, "$/Web/src/Old.cs"));
        }

        [Fact]
        public void OpensAndClosesAFile()
        {
            object token = this.Connect();
            // A null revision key opens the latest version. The text is read through a local copy
            // at LocalPath that CloseFile removes.
            VersionControlFileStream stream = this.plugIn.OpenFile(token, "$/Web/src/Default.aspx", null);
            Assert.Equal("second text", new StreamReader(stream.DataStream).ReadToEnd());
            this.plugIn.CloseFile(stream);
            Assert.False(File.Exists(stream.LocalPath));
        }

        [Fact]
        public void ListsAFilesHistory()
        {
            object token = this.Connect();
            // Without a sort property revisions come newest first, and naming UpdateDate with
            // ascending turns that round.
            Assert.Equal("2,1", Names(this.plugIn.RetrieveRevisionsForFile(token, "$/Web/src/Default.aspx", null, true, null)));
            Assert.Equal("1,2", Names(this.plugIn.RetrieveRevisionsForFile(token, "$/Web/src/Default.aspx", "UpdateDate", true, null)));
            Assert.Equal("2", Names(this.plugIn.RetrieveRevisionsForFile(token, "$/Web/src/Default.aspx", null, true, Filter("Message", "Greet"))));
        }

        [Fact]
        public void ListsTheRepositorysHistory()
        {
            object token = this.Connect();
            Assert.Equal("5,4,3,2,1", Names(this.plugIn.RetrieveRevisions(token, null, true, null)));
            // N keeps only revisions that changed no content, and revision 3 is the one.
            Assert.Equal("3", Names(this.plugIn.RetrieveRevisions(token, "Name", true, Filter("ContentChanged", "N"))));
            // A changeset without a comment fails a message filter; the end day is kept whole
            Assert.Equal("2", Names(this.plugIn.RetrieveRevisions(token, null, true, Filter("Message", "Greet"))));
            // Revision 3, made at 10:00 on the end day, passes an end date at midnight, while 4
            // and 5 come after that day.
            Assert.Equal("3,2,1", Names(this.plugIn.RetrieveRevisions(token, null, true, Filter("UpdateDate", new DateRange { EndDate = new DateTime(2026, 3, 5) }))));
        }

        [Fact]
        public void ShowsOneRevision()
        {
            object token = this.Connect();
            VersionControlRevision revision = this.plugIn.RetrieveRevision(token, "2");
            Assert.Equal("2", revision.RevisionKey);
            Assert.Equal("bob", revision.Author);
            Assert.Equal(new DateTime(2026, 3, 4, 14, 0, 0), revision.UpdateDate);
            Assert.Equal("Greet [IN:0042]", revision.Message);
            Assert.True(revision.ContentChanged);
            Assert.True(revision.PropertiesChanged);
            // A key that is not a number is a general error, while a number with no changeset is
            // not found.
            Assert.Throws<VersionControlGeneralException>(() => this.plugIn.RetrieveRevision(token, "two"));
            Assert.Throws<VersionControlArtifactNotFoundException>(() => this.plugIn.RetrieveRevision(token, "99"));
        }

        [Fact]
        public void ListsARevisionsFiles()
        {
            object token = this.Connect();
            VersionControlFile file = this.plugIn.RetrieveFilesForRevision(token, "2", null, true, null).Single();
            Assert.Equal("$/Web/src/Default.aspx", file.FileKey);
            Assert.Equal("2", file.Revision);
            Assert.Equal(VersionControlFile.VersionControlActionEnum.Modify, file.Action);
        }

        [Fact]
        public void FindsTheRevisionsOfAnArtifact()
        {
            object token = this.Connect();
            // Revision 2 writes the tag as [IN:0042], so ids are compared as numbers.
            Assert.Equal("5,2", Names(this.plugIn.RetrieveRevisionsForArtifact(token, "IN", 42)));
        }

        [Fact]
        public void ReadsARevisionsArtifactTags()
        {
            object token = this.Connect();
            var associations = this.plugIn.RetrieveAssociationsForRevision(token, "1");
            // Tags come in the order the comment gives them, each prefix in the case written.
            Assert.Equal("RQ:3,in:7", String.Join(",", associations.Select(a => a.ArtifactTypePrefix + ":" + a.ArtifactId)));
            Assert.All(associations, a => Assert.Equal("1", a.RevisionKey));
            Assert.All(associations, a => Assert.Equal(new DateTime(2026, 3, 2, 9, 30, 0), a.AssociationDate));
        }

        [Fact]
        public void ReportsAFailureToTheEventLog()
        {
            string copy = Path.GetTempFileName();
            File.Copy(RepositoryPath, copy, true);
            // The connection is made to a copy that is then deleted, so the next call, which reads
            // the repository file again, fails.
            object token = this.Connect(copy);
            File.Delete(copy);
            int entries = this.eventLog.Entries.Count;
            // The cause comes out as the inner exception of a general one, and exactly one log
            // entry is added, starting with the cause's full type name.
            Exception exception = Assert.Throws<VersionControlGeneralException>(() => this.plugIn.RetrieveFilesByFolder(token, "$/Web", null, true, null));
            Assert.IsType<FileNotFoundException>(exception.InnerException);
            Assert.Equal(entries + 1, this.eventLog.Entries.Count);
            Assert.StartsWith("System.IO.FileNotFoundException: ", this.eventLog.Entries[entries].Message);
        }

        [Fact]
        public void TruncatesAString()
        {
            // SafeSubstring cuts to at most the given length and hands back a shorter string
            // whole.
            Assert.Equal("abc", VersionControlPlugIn.SafeSubstring("abcdef", 3));
            Assert.Equal("ab", VersionControlPlugIn.SafeSubstring("ab", 3));
        }
    }
}
