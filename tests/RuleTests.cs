/*
 * Pins down the rules the jobs rest on, mostly by checking calls made with a token from Connect
 * against the five changesets of the repository file. It covers the anonymous user and a missing
 * repository in Initialize, filter matching and sort order, actions and revision flags from change
 * types, reading a past revision, artifact tag parsing, which errors skip the event log, and how
 * folder keys and names are formed.
 */
using System;
using System.IO;
using System.Linq;
using Branonor.SpiraTest.PlugIns.TfsProvider;
using Xunit;

namespace Branonor.SpiraTest.PlugIns.Tests
{
    /// <summary>
    /// The rules, branches and error paths that the jobs rest on
    /// </summary>
    public class RuleTests : PlugInTest
    {
        [Fact]
        public void InitializeLeavesAnonymousWithoutCredentialsAndRefusesAMissingRepository()
        {
            // The user name anonymous leaves the token with no credentials at all.
            Assert.Null(((TfsToken)this.Connect(user: "anonymous")).Credentials);
            // A repository path that does not exist fails in Initialize with the authentication
            // exception.
            Exception exception = Assert.Throws<VersionControlAuthenticationException>(() => this.Connect(Path.Combine(Path.GetTempPath(), "no-such-repository.xml")));
            Assert.StartsWith("Unable to access and authenticate with TFS repository", exception.Message);
        }

        [Fact]
        public void ATokenOfAnotherTypeIsRefused()
        {
            // Any token that is not a TfsToken is turned down as a general error.
            Assert.Throws<VersionControlGeneralException>(() => this.plugIn.RetrieveFilesByFolder("token", "$/Web/src", null, true, null));
        }

        [Fact]
        public void FileFiltersAndSorting()
        {
            object token = this.Connect();
            Assert.Equal("Site.css", Names(this.plugIn.RetrieveFilesByFolder(token, "$/Web/src", null, true, Filter("Name", "css"))));
            // The size filter takes a number, in kilobytes, and Default.aspx is the file of size
            // 1.
            Assert.Equal("Default.aspx", Names(this.plugIn.RetrieveFilesByFolder(token, "$/Web/src", null, true, Filter("Size", 1))));
            // The revision filter matches the id of the file's last changeset: Site.css was last
            // changed in 3.
            Assert.Equal("Site.css", Names(this.plugIn.RetrieveFilesByFolder(token, "$/Web/src", null, true, Filter("Revision", "3"))));
            // The range takes in whole days: 4 March 14:00 and 5 March 10:00 are both in it
            DateRange range = new DateRange { StartDate = new DateTime(2026, 3, 4, 18, 0, 0), EndDate = new DateTime(2026, 3, 5, 9, 0, 0) };
            // Without the widening neither file would pass, as 14:00 is before the 18:00 start and
            // 10:00 is after the 09:00 end.
            Assert.Equal("Default.aspx,Site.css", Names(this.plugIn.RetrieveFilesByFolder(token, "$/Web/src", null, true, Filter("LastUpdated", range))));
            Assert.Equal("Site.css,Default.aspx", Names(this.plugIn.RetrieveFilesByFolder(token, "$/Web/src", "Size", true, null)));
            Assert.Equal("Default.aspx,Site.css", Names(this.plugIn.RetrieveFilesByFolder(token, "$/Web/src", "Size", false, null)));
            // Names compare ordinally, so lower-case logo.svg sorts above Site.css when
            // descending.
            Assert.Equal("logo.svg,Site.css,Default.aspx", Names(this.plugIn.RetrieveFilesForRevision(token, "1", "Name", false, Filter("Action", "Add"))));
            // Every file of revision 1 was added, so a Mod action filter leaves none.
            Assert.Empty(this.plugIn.RetrieveFilesForRevision(token, "1", null, true, Filter("Action", "Mod")));
        }

        [Fact]
        public void RevisionFiltersAndSorting()
        {
            object token = this.Connect();
            string fileKey = "$/Web/src/Default.aspx";
            Assert.Equal("1", Names(this.plugIn.RetrieveRevisionsForFile(token, fileKey, null, true, Filter("Name", "1"))));
            Assert.Equal("2", Names(this.plugIn.RetrieveRevisionsForFile(token, fileKey, null, true, Filter("Author", "bo"))));
            // Only revision 1, which added the file, changed no properties.
            Assert.Equal("1", Names(this.plugIn.RetrieveRevisionsForFile(token, fileKey, null, true, Filter("PropertiesChanged", "N"))));
            // Both revisions of Default.aspx changed content, and a value of X keeps both.
            Assert.Equal("2,1", Names(this.plugIn.RetrieveRevisionsForFile(token, fileKey, null, true, Filter("ContentChanged", "X"))));
            DateRange range = new DateRange { StartDate = new DateTime(2026, 3, 4, 20, 0, 0), EndDate = new DateTime(2026, 3, 4) };
            // The start lies after the end's time of day, yet both ends widen to the whole day, so
            // revision 2 at 14:00 passes.
            Assert.Equal("2", Names(this.plugIn.RetrieveRevisionsForFile(token, fileKey, null, true, Filter("UpdateDate", range))));
            Assert.Equal("alice,alice,bob,bob,carol", String.Join(",", this.plugIn.RetrieveRevisions(token, "Author", true, null).Select(r => r.Author)));
            Assert.Equal("carol,bob,bob,alice,alice", String.Join(",", this.plugIn.RetrieveRevisions(token, "Author", false, null).Select(r => r.Author)));
        }

        [Fact]
        public void ChangeTypesGiveActionsAndFlags()
        {
            object token = this.Connect();
            Assert.All(this.plugIn.RetrieveFilesForRevision(token, "1", null, true, null), f => Assert.Equal(VersionControlFile.VersionControlActionEnum.Add, f.Action));
            // Revision 3's only change is NotApplicable and revision 5's a Delete.
            Assert.Equal(VersionControlFile.VersionControlActionEnum.NotApplicable, this.plugIn.RetrieveFilesForRevision(token, "3", null, true, null).Single().Action);
            Assert.Equal(VersionControlFile.VersionControlActionEnum.Delete, this.plugIn.RetrieveFilesForRevision(token, "5", null, true, null).Single().Action);
            // Adding counts as a content change without properties, while revision 3 changed
            // properties and no content.
            VersionControlRevision added = this.plugIn.RetrieveRevision(token, "1");
            Assert.True(added.ContentChanged);
            Assert.False(added.PropertiesChanged);
            VersionControlRevision renamed = this.plugIn.RetrieveRevision(token, "3");
            Assert.False(renamed.ContentChanged);
            Assert.True(renamed.PropertiesChanged);
        }

        [Fact]
        public void OpenFileAtARevisionGivesThatVersion()
        {
            object token = this.Connect();
            VersionControlFileStream first = this.plugIn.OpenFile(token, "$/Web/src/Default.aspx", "1");
            Assert.Equal("first", new StreamReader(first.DataStream).ReadToEnd());
            this.plugIn.CloseFile(first);
            // A changeset that did not touch the file gives the version it had then
            VersionControlFileStream untouched = this.plugIn.OpenFile(token, "$/Web/src/Default.aspx", "3");
            Assert.Equal("second text", new StreamReader(untouched.DataStream).ReadToEnd());
            this.plugIn.CloseFile(untouched);
        }

        [Fact]
        public void ArtifactTagRules()
        {
            object token = this.Connect();
            // Prefixes match regardless of case: lower-case in finds revisions 2 and 5 for id 42,
            // and IN finds in:7 in revision 1.
            Assert.Equal("5,2", Names(this.plugIn.RetrieveRevisionsForArtifact(token, "in", 42)));
            Assert.Equal("1", Names(this.plugIn.RetrieveRevisionsForArtifact(token, "IN", 7)));
            VersionControlRevisionAssociation association = this.plugIn.RetrieveAssociationsForRevision(token, "2").Single();
            Assert.Equal("IN", association.ArtifactTypePrefix);
            // [IN:0042] is read as prefix IN and id 42, with the leading zeros dropped.
            Assert.Equal(42, association.ArtifactId);
            // A revision without tags gives an empty list, but an unknown revision gives null
            // rather than an exception.
            Assert.Empty(this.plugIn.RetrieveAssociationsForRevision(token, "4"));
            Assert.Null(this.plugIn.RetrieveAssociationsForRevision(token, "99"));
        }

        [Fact]
        public void ARevisionKeyThatIsNoNumberIsNotLogged()
        {
            object token = this.Connect();
            int entries = this.eventLog.Entries.Count;
            Assert.Throws<VersionControlGeneralException>(() => this.plugIn.RetrieveRevision(token, "x"));
            Assert.Throws<VersionControlGeneralException>(() => this.plugIn.RetrieveFilesForRevision(token, "x", null, true, null));
            // Unlike the repository failure in JobTests, a key that is no number is refused
            // without a log entry.
            Assert.Equal(entries, this.eventLog.Entries.Count);
        }

        [Fact]
        public void FolderKeyRules()
        {
            object token = this.Connect();
            // A file key with no folder part gives the root folder, named $ with key $/.
            VersionControlFolder root = this.plugIn.RetrieveFolderByFile(token, "readme.txt");
            Assert.Equal("$", root.Name);
            Assert.Equal("$/", root.FolderKey);
            // The parent of a project folder is $/, and the root's parent is the empty string.
            Assert.Equal("$/", this.plugIn.RetrieveParentFolderKey(token, "$/Web"));
            Assert.Equal("", this.plugIn.RetrieveParentFolderKey(token, "$/"));
            // A key ending in / gives an empty name, though RetrieveFolderByFile hands out keys of
            // that form.
            Assert.Equal("", this.plugIn.RetrieveFolder(token, "$/Web/src/").Name);
            Assert.Throws<VersionControlArtifactNotFoundException>(() => this.plugIn.RetrieveFolder(token, null));
            // Listing $/ gives the root's folders, where an empty key gives only the project.
            Assert.Equal("Other,Web", String.Join(",", this.plugIn.RetrieveFolders(token, "$/").Select(f => f.Name)));
        }
    }
}
