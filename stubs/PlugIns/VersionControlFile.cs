// Stand-in for the host's plug-in contract: a file as the host lists it, with the orders it sorts files by.
using System;

namespace Branonor.SpiraTest.PlugIns
{
    public class VersionControlFile : IComparable<VersionControlFile>
    {
        public enum VersionControlActionEnum
        {
            None,
            Add,
            Modify,
            Delete,
            Replace,
            NotApplicable
        }

        public string FileKey { get; set; }
        public string Name { get; set; }
        public string Author { get; set; }
        public string Revision { get; set; }
        public string RevisionKey { get; set; }
        public DateTime LastUpdated { get; set; }
        public int Size { get; set; }
        public VersionControlActionEnum Action { get; set; }

        public int CompareTo(VersionControlFile other)
        {
            return NameAscComparison(this, other);
        }

        public static Comparison<VersionControlFile> NameAscComparison = (a, b) => String.CompareOrdinal(a.Name, b.Name);
        public static Comparison<VersionControlFile> NameDescComparison = (a, b) => NameAscComparison(b, a);
        public static Comparison<VersionControlFile> AuthorAscComparison = (a, b) => String.CompareOrdinal(a.Author, b.Author);
        public static Comparison<VersionControlFile> AuthorDescComparison = (a, b) => AuthorAscComparison(b, a);
        public static Comparison<VersionControlFile> RevisionAscComparison = (a, b) => String.CompareOrdinal(a.Revision, b.Revision);
        public static Comparison<VersionControlFile> RevisionDescComparison = (a, b) => RevisionAscComparison(b, a);
        public static Comparison<VersionControlFile> SizeAscComparison = (a, b) => a.Size.CompareTo(b.Size);
        public static Comparison<VersionControlFile> SizeDescComparison = (a, b) => SizeAscComparison(b, a);
        public static Comparison<VersionControlFile> LastUpdatedAscComparison = (a, b) => a.LastUpdated.CompareTo(b.LastUpdated);
        public static Comparison<VersionControlFile> LastUpdatedDescComparison = (a, b) => LastUpdatedAscComparison(b, a);
        public static Comparison<VersionControlFile> ActionAscComparison = (a, b) => a.Action.CompareTo(b.Action);
        public static Comparison<VersionControlFile> ActionDescComparison = (a, b) => ActionAscComparison(b, a);
    }
}
