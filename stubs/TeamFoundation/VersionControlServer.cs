// Stand-in for the TFS version control server: every answer is computed from the changesets
// of the repository file that TeamFoundationServer loaded.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public class VersionControlServer
    {
        private readonly List<Changeset> changesets = new List<Changeset>();
        private readonly SortedDictionary<string, Item> latest = new SortedDictionary<string, Item>(StringComparer.Ordinal);

        internal VersionControlServer(XDocument repository)
        {
            Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (XElement element in repository.Root.Elements("changeset").OrderBy(e => (int)e.Attribute("id")))
            {
                Changeset changeset = new Changeset();
                changeset.ChangesetId = (int)element.Attribute("id");
                changeset.Committer = (string)element.Attribute("committer");
                changeset.CreationDate = (DateTime)element.Attribute("date");
                changeset.Comment = (string)element.Attribute("comment");
                List<Change> changes = new List<Change>();
                foreach (XElement changeElement in element.Elements("change"))
                {
                    Item item = new Item();
                    item.ItemType = changeElement.Attribute("file") != null ? ItemType.File : ItemType.Folder;
                    item.ServerItem = (string)changeElement.Attribute("file") ?? (string)changeElement.Attribute("folder");
                    item.ChangesetId = changeset.ChangesetId;
                    string text;
                    item.Text = changeElement.IsEmpty ? (texts.TryGetValue(item.ServerItem, out text) ? text : "") : changeElement.Value;
                    item.ContentLength = item.ItemType == ItemType.File ? Encoding.UTF8.GetByteCount(item.Text) : 0;
                    texts[item.ServerItem] = item.Text;

                    Change change = new Change();
                    change.ChangeType = (ChangeType)Enum.Parse(typeof(ChangeType), (string)changeElement.Attribute("type"));
                    change.Item = item;
                    changes.Add(change);

                    if ((change.ChangeType & ChangeType.Delete) != 0)
                    {
                        this.latest.Remove(item.ServerItem);
                    }
                    else
                    {
                        this.latest[item.ServerItem] = item;
                    }
                }
                changeset.Changes = changes.ToArray();
                this.changesets.Add(changeset);
            }
        }

        /// <summary>
        /// A key ending in "/" names the same item as without it; "$/" is the root
        /// </summary>
        private static string Normalize(string path)
        {
            return (path.Length > 2 && path.EndsWith("/")) ? path.TrimEnd('/') : path;
        }

        /// <summary>
        /// True where the item is at the path, or below it (any depth when recursive, one level otherwise)
        /// </summary>
        private static bool IsAtOrUnder(string itemPath, string path, RecursionType recursion)
        {
            if (itemPath == path)
            {
                return true;
            }
            string prefix = path.EndsWith("/") ? path : path + "/";
            if (recursion == RecursionType.None || !itemPath.StartsWith(prefix, StringComparison.Ordinal))
            {
                return false;
            }
            return recursion == RecursionType.Full || itemPath.IndexOf('/', prefix.Length) < 0;
        }

        public bool ServerItemExists(string path, ItemType itemType)
        {
            Item item = this.GetItem(path);
            return item != null && (itemType == ItemType.Any || item.ItemType == itemType);
        }

        /// <summary>
        /// A path with no current item gives null here, where the TFS client throws.
        /// </summary>
        public Item GetItem(string path)
        {
            Item item;
            return this.latest.TryGetValue(Normalize(path), out item) ? item : null;
        }

        /// <summary>
        /// An unknown id gives null here, where the TFS client throws.
        /// </summary>
        public Changeset GetChangeset(int changesetId)
        {
            return this.changesets.FirstOrDefault(c => c.ChangesetId == changesetId);
        }

        /// <summary>
        /// The version and deleted state are ignored, and items always come from the latest state
        /// of the file.
        /// </summary>
        public ItemSet GetItems(string path, VersionSpec version, RecursionType recursion, DeletedState deletedState, ItemType itemType)
        {
            path = Normalize(path);
            ItemSet itemSet = new ItemSet();
            itemSet.Items = this.latest.Values
                .Where(i => IsAtOrUnder(i.ServerItem, path, recursion) && (itemType == ItemType.Any || i.ItemType == itemType))
                .ToArray();
            return itemSet;
        }

        /// <summary>
        /// Only path, recursion and maxCount are used. User, versions, deletion id and slot mode
        /// are ignored, and changes are filled in even when includeChanges is false, unlike the TFS
        /// client.
        /// </summary>
        public IEnumerable QueryHistory(string path, VersionSpec version, int deletionId, RecursionType recursion, string user, VersionSpec versionFrom, VersionSpec versionTo, int maxCount, bool includeChanges, bool slotMode)
        {
            path = Normalize(path);
            return this.changesets
                .Where(c => c.Changes.Any(change => IsAtOrUnder(change.Item.ServerItem, path, recursion == RecursionType.None ? RecursionType.None : RecursionType.Full)))
                .OrderByDescending(c => c.ChangesetId)
                .Take(maxCount)
                .ToList();
        }
    }
}
