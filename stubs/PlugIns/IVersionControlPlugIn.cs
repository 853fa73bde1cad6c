// Stand-in for the host's plug-in contract: the interface that the host calls a version control plug-in through.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;

namespace Branonor.SpiraTest.PlugIns
{
    public interface IVersionControlPlugIn
    {
        object Initialize(string connection, NetworkCredential credentials, Dictionary<string, string> parameters, EventLog eventLog, string projectName, string custom02, string custom03, string custom04, string custom05);
        VersionControlFolder RetrieveFolderByFile(object token, string fileKey);
        VersionControlFile RetrieveFile(object token, string fileKey);
        VersionControlFileStream OpenFile(object token, string fileKey, string revisionKey);
        void CloseFile(VersionControlFileStream versionControlFileStream);
        VersionControlFolder RetrieveFolder(object token, string folderKey);
        List<VersionControlFolder> RetrieveFolders(object token, string parentFolderKey);
        List<VersionControlRevision> RetrieveRevisionsForFile(object token, string fileKey, string sortProperty, bool sortAscending, Hashtable filters);
        List<VersionControlRevision> RetrieveRevisionsForArtifact(object token, string artifactPrefix, int artifactId);
        List<VersionControlRevisionAssociation> RetrieveAssociationsForRevision(object token, string revisionKey);
        VersionControlRevision RetrieveRevision(object token, string revisionKey);
        List<VersionControlRevision> RetrieveRevisions(object token, string sortProperty, bool sortAscending, Hashtable filters);
        List<VersionControlFile> RetrieveFilesForRevision(object token, string revisionKey, string sortProperty, bool sortAscending, Hashtable filters);
        List<VersionControlFile> RetrieveFilesByFolder(object token, string folderKey, string sortProperty, bool sortAscending, Hashtable filters);
        string RetrieveParentFolderKey(object token, string folderKey);
    }
}
