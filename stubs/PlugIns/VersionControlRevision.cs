// Stand-in for the host's plug-in contract: a revision as the host lists it, with the orders it sorts revisions by.
using System;

namespace Branonor.SpiraTest.PlugIns
{
    public class VersionControlRevision : IComparable<VersionControlRevision>
    {
        public string Name { get; set; }
        public string RevisionKey { get; set; }
        public string Author { get; set; }
        public string Message { get; set; }
        public DateTime UpdateDate { get; set; }
        public bool ContentChanged { get; set; }
        public bool PropertiesChanged { get; set; }

        /// <summary>
        /// The default order is newest first
        /// </summary>
        public int CompareTo(VersionControlRevision other)
        {
            return UpdateDateDescComparison(this, other);
        }

        public static Comparison<VersionControlRevision> NameAscComparison = (a, b) => String.CompareOrdinal(a.Name, b.Name);
        public static Comparison<VersionControlRevision> NameDescComparison = (a, b) => NameAscComparison(b, a);
        public static Comparison<VersionControlRevision> AuthorAscComparison = (a, b) => String.CompareOrdinal(a.Author, b.Author);
        public static Comparison<VersionControlRevision> AuthorDescComparison = (a, b) => AuthorAscComparison(b, a);
        public static Comparison<VersionControlRevision> MessageAscComparison = (a, b) => String.CompareOrdinal(a.Message, b.Message);
        public static Comparison<VersionControlRevision> MessageDescComparison = (a, b) => MessageAscComparison(b, a);
        public static Comparison<VersionControlRevision> UpdateDateAscComparison = (a, b) => a.UpdateDate.CompareTo(b.UpdateDate);
        public static Comparison<VersionControlRevision> UpdateDateDescComparison = (a, b) => UpdateDateAscComparison(b, a);
        public static Comparison<VersionControlRevision> ContentChangedAscComparison = (a, b) => a.ContentChanged.CompareTo(b.ContentChanged);
        public static Comparison<VersionControlRevision> ContentChangedDescComparison = (a, b) => ContentChangedAscComparison(b, a);
        public static Comparison<VersionControlRevision> PropertiesChangedAscComparison = (a, b) => a.PropertiesChanged.CompareTo(b.PropertiesChanged);
        public static Comparison<VersionControlRevision> PropertiesChangedDescComparison = (a, b) => PropertiesChangedAscComparison(b, a);
    }
}
