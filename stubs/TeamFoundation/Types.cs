// Stand-in for the TFS client library's version control types: items, changesets and changes
// as the stand-in server (VersionControlServer.cs) computes them from the repository file.
using System;
using System.IO;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    [Flags]
    public enum ChangeType
    {
        None = 0,
        Add = 1,
        Edit = 2,
        Encoding = 4,
        Rename = 8,
        Delete = 16,
        Undelete = 32,
        Branch = 64,
        Merge = 128,
        Lock = 256
    }

    public enum ItemType { Any, Folder, File }

    public enum RecursionType { None, OneLevel, Full }

    public enum DeletedState { NonDeleted }

    public class VersionSpec
    {
        public static readonly VersionSpec Latest = new VersionSpec();
    }

    public class Item
    {
        internal string Text;
        public ItemType ItemType { get; internal set; }
        public string ServerItem { get; internal set; }
        public int ChangesetId { get; internal set; }
        public long ContentLength { get; internal set; }

        /// <summary>
        /// Writes the text read from the repository file, where the TFS client downloads the item's
        /// content from the server.
        /// </summary>
        public void DownloadFile(string localFileName)
        {
            File.WriteAllText(localFileName, this.Text);
        }
    }

    public class ItemSet
    {
        public Item[] Items { get; internal set; }
    }

    public class Change
    {
        public ChangeType ChangeType { get; internal set; }
        public Item Item { get; internal set; }
    }

    public class Changeset
    {
        public int ChangesetId { get; internal set; }
        public string Committer { get; internal set; }
        public DateTime CreationDate { get; internal set; }
        public string Comment { get; internal set; }
        public Change[] Changes { get; internal set; }
    }
}
