// Stand-in for the host's plug-in contract: the data types that a plug-in hands back to the host.
using System;
using System.IO;

namespace Branonor.SpiraTest.PlugIns
{
    public class VersionControlFolder
    {
        public string FolderKey { get; set; }
        public string Name { get; set; }
    }

    public class VersionControlFileStream
    {
        public string FileKey { get; set; }
        public string RevisionKey { get; set; }
        public string LocalPath { get; set; }
        public Stream DataStream { get; set; }
    }

    public class VersionControlRevisionAssociation
    {
        public string RevisionKey { get; set; }
        public string ArtifactTypePrefix { get; set; }
        public int ArtifactId { get; set; }
        public DateTime AssociationDate { get; set; }
        public string Comment { get; set; }
    }

    public class DateRange
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
