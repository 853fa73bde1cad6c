using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Diagnostics;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using System.Text.RegularExpressions;

namespace Branonor.SpiraTest.PlugIns.TfsProvider
{
    /// <summary>
    /// This implements the Version Control Plug-in for TFS support
    /// </summary>
    public class VersionControlPlugIn : IVersionControlPlugIn
    {
        //Attributes
        protected static EventLog applicationEventLog;

        #region Plugin Methods

        /// <summary>
        /// Sets the parameters, including those set by the user in the project mapping
        /// and plug-in configuration files
        /// </summary>
        /// <param name="connection">The database connection</param>
        /// <param name="credentials">The network credentials</param>
        /// <param name="parameters">The plug-in parameters from the registry</param>
        /// <param name="eventLog">The application event log</param>
        /// <param name="projectName">The name of the repository project being synchronized</param>
        /// <param name="custom02">Extra connection info for perforce</param>
        /// <param name="custom03">Extra connection info for perforce</param>
        /// <param name="custom04">Extra connection info for perforce</param>
        /// <param name="custom05">Extra connection info for perforce</param>
        /// <returns>The connection token</returns>
        public object Initialize(string connection, NetworkCredential credentials, Dictionary<string, string> parameters, EventLog eventLog, string projectName, string custom02, string custom03, string custom04, string custom05)
        {
            try
            {
                //Create and populate the provider-specific token with the connection, credentials and project path
                TfsToken token = new TfsToken();
                // A user name of exactly "anonymous" leaves Credentials null. The server is then
                // opened without explicit credentials. A null credentials argument throws here,
                // and that is reported through the general catch as an authentication failure.
                if (credentials.UserName != "anonymous")
                {
                    token.Credentials = credentials;
                }
                token.ServerUrl = connection;
                // The token always holds the server path form. A project named Web becomes
                // "$/Web", and every later method relies on this prefix being present.
                token.ProjectName = "$/" + projectName;

                //Make sure event log is saved
                applicationEventLog = eventLog;

                //Test connecting to the TFS URL to see that these are valid credentials
                TeamFoundationServer tfs = null;
                if (token.Credentials == null)
                {
                    tfs = new TeamFoundationServer(token.ServerUrl);
                }
                else
                {
                    tfs = new TeamFoundationServer(token.ServerUrl, token.Credentials);
                }
                if (tfs == null)
                {
                    throw new VersionControlAuthenticationException("Unable to connect to Team Foundation Server with URL: " + token.ServerUrl);
                }

                //Test connecting to the version control server
                VersionControlServer vcs = (VersionControlServer)tfs.GetService(typeof(VersionControlServer));
                if (vcs == null)
                {
                    throw new VersionControlAuthenticationException("Unable to connect to TFS Version Control Server.");
                }

                //Test connecting to the project
                if (!vcs.ServerItemExists(token.ProjectName, ItemType.Folder))
                {
                    throw new VersionControlAuthenticationException("Unable to connect to TFS Team Project '" + token.ProjectName + "'");
                }

                // The connection opened here only proves the URL, credentials and project. Only
                // the token is returned, and every other method opens its own connection from it.
                tfs.Dispose();

                return token;
            }
            catch (VersionControlAuthenticationException exception)
            {
                // Authentication exceptions raised above pass out as they are. Any other failure
                // is wrapped below with the inner message added.
                throw exception;
            }
            catch (Exception exception)
            {
                // Every non-authentication failure, including a bad URL or network error, is
                // reported to the caller as an authentication failure.
                throw new VersionControlAuthenticationException("Unable to access and authenticate with TFS repository ('" + exception.Message + "')", exception);
            }
        }

        #endregion

        #region Folder Retrieval Methods

        /// <summary>
        /// Returns the information about the containing folder of the specified file
        /// </summary>
        /// <param name="token">The connection token</param>
        /// <param name="fileKey">The file key (URL)</param>
        /// <returns>The containing folder object</returns>
        public VersionControlFolder RetrieveFolderByFile(object token, string fileKey)
        {
            //Split the URL into its parts and extract the parent folder
            string[] urlParts = fileKey.Split('/');
            VersionControlFolder folder = new VersionControlFolder();
            // A key with no slash has no parent in the path, so it maps to the repository root.
            if (urlParts.Length < 2)
            {
                folder.Name = "$";
                folder.FolderKey = "$/";
            }
            else
            {
                // For "$/Proj/src/a.cs" the parts are "$", "Proj", "src" and "a.cs". Name becomes
                // "src", and the loop builds "$/Proj/src/" with a trailing slash.
                folder.Name = urlParts[urlParts.Length - 2].Replace("/", "");
                //Now need to loop through and generate the proper delimited URL
                string url = "";
                for (int i = 0; i < urlParts.Length - 1; i++)
                {
                    url += urlParts[i] + "/";
                }
                folder.FolderKey = url;
            }

            return folder;
        }

        /// <summary>
        /// Retrieves a file version entry given its key and revision
        /// </summary>
        /// <param name="token">The connection token</param>
        /// <param name="fileKey">The URL of the file (key)</param>
        /// <returns>The file information</returns>
        public VersionControlFile RetrieveFile(object token, string fileKey)
        {
            //Make sure we have the correct connection type passed
            if (token.GetType() != typeof(TfsToken))
            {
                throw new VersionControlGeneralException("The passed in token is not of the correct type");
            }
            TfsToken tfsToken = (TfsToken)token;
            if (String.IsNullOrEmpty(tfsToken.ServerUrl))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the server URL");
            }
            if (String.IsNullOrEmpty(tfsToken.ProjectName))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the project server path");
            }

            //Retrieve the item
            try
            {
                TeamFoundationServer tfs = new TeamFoundationServer(tfsToken.ServerUrl, tfsToken.Credentials);
                if (tfs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server at URL: " + tfsToken.ServerUrl);
                }
                VersionControlServer vcs = (VersionControlServer)tfs.GetService(typeof(VersionControlServer));
                if (vcs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server Version Control Server");
                }

                Item item = vcs.GetItem(fileKey);
                // A folder path counts as not found, the same as a missing item.
                if ((item == null) || (item.ItemType != ItemType.File))
                {
                    throw new VersionControlArtifactNotFoundException("File entry no longer exists in the TFS repository");
                }

                //Get the date and author of the file
                Changeset changeset = vcs.GetChangeset(item.ChangesetId);
                // The fallbacks apply only when the changeset lookup returns null: the current
                // time and "Unknown".
                DateTime lastUpdated = DateTime.Now;
                string author = "Unknown";
                if (changeset != null)
                {
                    lastUpdated = changeset.CreationDate;
                    author = changeset.Committer;
                }

                //Create the version control file object
                VersionControlFile file = new VersionControlFile();
                // The key is taken from the server item, not the passed key.
                file.FileKey = item.ServerItem;
                file.Name = Path.GetFileName(item.ServerItem);
                file.Author = author;
                file.LastUpdated = lastUpdated;
                file.RevisionKey = item.ChangesetId.ToString();
                file.Revision = item.ChangesetId.ToString();
                // Size is in kilobytes rounded up: 0 bytes gives 0, 1 byte gives 1, 1024 bytes
                // gives 1, and 1025 bytes gives 2.
                file.Size = (int)Math.Ceiling((double)item.ContentLength / 1024);

                tfs.Dispose();

                //Return file
                return file;
            }
            catch (VersionControlAuthenticationException exception)
            {
                throw exception;
            }
            catch (VersionControlArtifactNotFoundException exception)
            {
                throw exception;
            }
            catch (Exception exception)
            {
                // The full type, message and stack trace are logged before being wrapped. This
                // requires Initialize to have run and set the event log.
                applicationEventLog.WriteEntry(exception.GetType().ToString() + ": " + exception.Message + " - " + exception.StackTrace, EventLogEntryType.Error);
                throw new VersionControlGeneralException("Unable to retrieve file entry from TFS repository", exception);
            }
        }

        /// <summary>
        /// Opens VCS file and returns its stream
        /// </summary>
        /// <param name="token">The connection token</param>        
        /// <param name="fileKey">The URL of the file (key)</param>        
        /// <param name="revisionKey">The revision key (or null for latest version)</param>
        /// <returns>The file</returns>
        public VersionControlFileStream OpenFile(object token, string fileKey, string revisionKey)
        {
            //Make sure we have the correct connection type passed
            if (token.GetType() != typeof(TfsToken))
            {
                throw new VersionControlGeneralException("The passed in token is not of the correct type");
            }
            TfsToken tfsToken = (TfsToken)token;
            if (String.IsNullOrEmpty(tfsToken.ServerUrl))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the server URL");
            }
            if (String.IsNullOrEmpty(tfsToken.ProjectName))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the project server path");
            }

            //Retrieve the item
            try
            {
                TeamFoundationServer tfs = new TeamFoundationServer(tfsToken.ServerUrl, tfsToken.Credentials);
                if (tfs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server at URL: " + tfsToken.ServerUrl);
                }
                VersionControlServer vcs = (VersionControlServer)tfs.GetService(typeof(VersionControlServer));
                if (vcs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server Version Control Server");
                }

                //Get the item        
                Item item = vcs.GetItem(fileKey);
                if ((item == null) || (item.ItemType != ItemType.File))
                {
                    throw new VersionControlArtifactNotFoundException("File entry no longer exists in the TFS repository");
                }

                //See if we have a revision, if we do, we need to load that particular version of the item (DownloadFile doesn't seem to)
                int revision;
                // A missing or non-numeric revision key skips this block and the latest version is
                // downloaded. The stream below still reports the key as given.
                if (!String.IsNullOrEmpty(revisionKey) && Int32.TryParse(revisionKey, out revision))
                {
                    // The file's history comes newest first, so its first changeset at or before
                    // the revision holds the version the file had at that revision.
                    Changeset changeset = null;
                    foreach (Changeset fileChangeset in vcs.QueryHistory(item.ServerItem, VersionSpec.Latest, 0, RecursionType.None, null, null, null, int.MaxValue, true, false))
                    {
                        if (fileChangeset.ChangesetId <= revision)
                        {
                            changeset = fileChangeset;
                            break;
                        }
                    }
                    if (changeset != null)
                    {
                        // Only a file change whose server path equals the current path replaces
                        // the item. A revision older than the file keeps the latest version. If
                        // several changes match, the last one wins.
                        foreach (Change change in changeset.Changes)
                        {
                            if (change.Item.ItemType == ItemType.File && change.Item.ServerItem == item.ServerItem)
                            {
                                item = change.Item;
                            }
                        }
                    }
                }

                //Get the path to use for the temp file
                string downloadLocalPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                downloadLocalPath = System.IO.Path.Combine(downloadLocalPath, @"Branonor\TfsProvider");
                if (!Directory.Exists(downloadLocalPath))
                {
                    Directory.CreateDirectory(downloadLocalPath);
                }

                //Get the filename
                string fileName = Path.GetFileName(item.ServerItem);
                // The local copy is named by a new id and the file name, inside a per-user local
                // application data folder, so copies opened at the same time never share a path.
                string localPath = Path.Combine(downloadLocalPath, Guid.NewGuid().ToString("N") + "_" + fileName);

                //Now actually download the file to the local path specified and then return the file
                item.DownloadFile(localPath);
                // The stream is left open and the local file kept. The caller must pass the result
                // to CloseFile to release and delete it.
                Stream fileStream = File.OpenRead(localPath);
                tfs.Dispose();

                VersionControlFileStream file = new VersionControlFileStream();
                file.FileKey = fileKey;
                file.RevisionKey = revisionKey;
                file.LocalPath = localPath;
                file.DataStream = fileStream;

                return file;
            }
            catch (VersionControlAuthenticationException exception)
            {
                throw exception;
            }
            catch (VersionControlArtifactNotFoundException exception)
            {
                throw exception;
            }
            catch (Exception exception)
            {
                applicationEventLog.WriteEntry(exception.GetType().ToString() + ": " + exception.Message + " - " + exception.StackTrace, EventLogEntryType.Error);
                throw new VersionControlGeneralException("Unable to retrieve file entry from TFS repository", exception);
            }
        }

        /// <summary>
        /// Closes the VCS file stream and deletes the downloaded local copy
        /// </summary>
        /// <param name="versionControlFileStream">The open file stream object</param>
        public void CloseFile(VersionControlFileStream versionControlFileStream)
        {
            //Close the file stream
            versionControlFileStream.DataStream.Close();

            //Delete the original file
            try
            {
                // Only permission errors are ignored. Other IO errors from the delete reach the
                // caller after the stream has already been closed.
                File.Delete(versionControlFileStream.LocalPath);
            }
            catch (UnauthorizedAccessException)
            {
                //We can safely ignore permissions errors, nothing we can do
            }
        }

        /// <summary>
        /// Returns the information about the specified folder
        /// </summary>
        /// <param name="token">The connection token</param>
        /// <param name="folderKey">The folder key (URL)</param>
        /// <returns>The folder object</returns>
        public VersionControlFolder RetrieveFolder(object token, string folderKey)
        {
            //Split the URL into its parts and extract the parent folder
            try
            {
                string[] urlParts = folderKey.Split('/');
                VersionControlFolder folder = new VersionControlFolder();
                folder.FolderKey = folderKey;
                // The name is the text after the last slash. "$/Proj/src" gives "src", but a key
                // ending in "/" gives an empty name. No server call is made, so a key that does
                // not exist still returns a folder.
                folder.Name = urlParts[urlParts.Length - 1];

                //Return the folder
                return folder;
            }
            catch (Exception exception)
            {
                // Only a null key can fail here. It surfaces as not-found instead of a null
                // reference.
                throw new VersionControlArtifactNotFoundException("Unable to retrieve folder '" + folderKey + "'", exception);
            }
        }

        /// <summary>
        /// Returns the list of sub-folders contained in the specified folder
        /// </summary>
        /// <param name="token">The connection token</param>
        /// <param name="parentFolderKey">The parent folder key (URL)</param>
        /// <returns>List of folders</returns>
        public List<VersionControlFolder> RetrieveFolders(object token, string parentFolderKey)
        {
            //Make sure we have the correct connection type passed
            if (token.GetType() != typeof(TfsToken))
            {
                throw new VersionControlGeneralException("The passed in token is not of the correct type");
            }
            TfsToken tfsToken = (TfsToken)token;
            if (String.IsNullOrEmpty(tfsToken.ServerUrl))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the server URL");
            }
            if (String.IsNullOrEmpty(tfsToken.ProjectName))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the project server path");
            }

            //Retrieve the list of sub-folders in the repository
            try
            {
                TeamFoundationServer tfs = new TeamFoundationServer(tfsToken.ServerUrl, tfsToken.Credentials);
                if (tfs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server at URL: " + tfsToken.ServerUrl);
                }
                VersionControlServer vcs = (VersionControlServer)tfs.GetService(typeof(VersionControlServer));
                if (vcs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server Version Control Server");
                }

                //Now create a list of file objects
                List<VersionControlFolder> folders = new List<VersionControlFolder>();

                //Handle the case where we want the root-level project
                if (String.IsNullOrEmpty(parentFolderKey))
                {
                    // An empty parent key asks for the top level. The only entry returned is the
                    // project folder itself, named by its full "$/..." path, or nothing if it is
                    // missing or not a folder.
                    Item projectItem = vcs.GetItem(tfsToken.ProjectName);
                    if (projectItem != null && projectItem.ItemType == ItemType.Folder)
                    {
                        VersionControlFolder folder = new VersionControlFolder();
                        folder.FolderKey = projectItem.ServerItem;
                        folder.Name = tfsToken.ProjectName;
                        folders.Add(folder);
                    }
                }
                else
                {
                    //Retrieve the folders under this item (one level query)
                    ItemSet collection = vcs.GetItems(parentFolderKey, VersionSpec.Latest, RecursionType.OneLevel, DeletedState.NonDeleted, ItemType.Folder);

                    //Note that we want to skip the folder itself
                    foreach (Item item in collection.Items)
                    {
                        // A OneLevel query includes the queried folder in its own results, so that
                        // entry is dropped here.
                        if (item.ServerItem != parentFolderKey)
                        {
                            VersionControlFolder folder = new VersionControlFolder();
                            folder.FolderKey = item.ServerItem;
                            folder.Name = Path.GetFileName(item.ServerItem);
                            folders.Add(folder);
                        }
                    }
                }

                tfs.Dispose();

                //Return the final result
                return folders;
            }
            catch (VersionControlAuthenticationException exception)
            {
                throw exception;
            }
            catch (Exception exception)
            {
                applicationEventLog.WriteEntry(exception.GetType().ToString() + ": " + exception.Message + " - " + exception.StackTrace, EventLogEntryType.Error);
                throw new VersionControlGeneralException("Unable to retrieve folders from TFS repository", exception);
            }
        }
        #endregion

        #region File Retrieval Methods

        /// <summary>
        /// Converts the TFS change type into the right type for Spira
        /// </summary>
        /// <param name="changeType">The TFS change type</param>
        /// <returns>The generic Spira change type</returns>
        protected VersionControlFile.VersionControlActionEnum GetActionFromTfsChangeType(ChangeType changeType)
        {
            // Any change type not listed below returns None.
            VersionControlFile.VersionControlActionEnum action = VersionControlFile.VersionControlActionEnum.None;

            // ChangeType is a flags value: a combined one such as Edit together with Encoding
            // takes the action of the first of these flags that it holds.
            foreach (ChangeType singleType in new ChangeType[] { ChangeType.Add, ChangeType.Delete, ChangeType.Undelete, ChangeType.Edit, ChangeType.Merge, ChangeType.Encoding, ChangeType.Rename, ChangeType.Branch, ChangeType.Lock })
            {
                if ((changeType & singleType) == singleType)
                {
                    changeType = singleType;
                    break;
                }
            }

            switch (changeType)
            {
                case ChangeType.Add:
                    action = VersionControlFile.VersionControlActionEnum.Add;
                    break;
                case ChangeType.Delete:
                    action = VersionControlFile.VersionControlActionEnum.Delete;
                    break;
                case ChangeType.Edit:
                case ChangeType.Merge:
                    action = VersionControlFile.VersionControlActionEnum.Modify;
                    break;
                case ChangeType.Undelete:
                    // An undelete is shown as Replace.
                    action = VersionControlFile.VersionControlActionEnum.Replace;
                    break;
                case ChangeType.Encoding:
                case ChangeType.Rename:
                case ChangeType.Branch:
                case ChangeType.Lock:
                    // These types are reported as not affecting content. SetRevisionFlags counts
                    // the same four as property changes.
                    action = VersionControlFile.VersionControlActionEnum.NotApplicable;
                    break;
                //Any other change types are left unset
            }

            return action;
        }

        /// <summary>
        /// This sets the properties and content flags on the revision based on the changeset type
        /// </summary>
        /// <param name="revision">The revision object</param>
        /// <param name="changeset">The TFS changeset object</param>
        protected void SetRevisionFlags(VersionControlRevision revision, Changeset changeset)
        {
            bool propertiesChanged = false;
            bool contentChanged = false;
            // Each flag of a combined change type counts. A changeset with no changes leaves
            // both flags false.
            foreach (Change change in changeset.Changes)
            foreach (ChangeType changeType in Enum.GetValues(typeof(ChangeType)))
            {
                if ((change.ChangeType & changeType) != changeType)
                {
                    continue;
                }
                switch (changeType)
                {
                    case ChangeType.Edit:
                    case ChangeType.Merge:
                    case ChangeType.Add:
                    case ChangeType.Delete:
                    case ChangeType.Undelete:
                        contentChanged = true;
                        break;
                }

                //We only track changesets/versions and other properties in the properties flag
                switch (changeType)
                {
                    case ChangeType.Branch:
                    case ChangeType.Lock:
                    case ChangeType.Encoding:
                    case ChangeType.Rename:
                        propertiesChanged = true;
                        break;
                }
            }
            revision.PropertiesChanged = propertiesChanged;
            revision.ContentChanged = contentChanged;
        }

        /// <summary>
        /// Retrieves a list of all commits/revisions that are associated with a specific file/folder
        /// </summary>
        /// <param name="token">The connection token</param>
        /// <param name="fileKey">The key (URL) of the file/folder</param>       
        /// <param name="sortProperty">The property to sort by</param>
        /// <param name="sortAscending">Should the results be sorted ascending</param>        
        /// <param name="filters">Hashtable of filters to apply to the data</param>
        /// <returns>List of revision objects</returns>
        public List<VersionControlRevision> RetrieveRevisionsForFile(object token, string fileKey, string sortProperty, bool sortAscending, Hashtable filters)
        {
            //Make sure we have the correct connection type passed
            if (token.GetType() != typeof(TfsToken))
            {
                throw new VersionControlGeneralException("The passed in token is not of the correct type");
            }
            TfsToken tfsToken = (TfsToken)token;
            if (String.IsNullOrEmpty(tfsToken.ServerUrl))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the server URL");
            }
            if (String.IsNullOrEmpty(tfsToken.ProjectName))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the project server path");
            }

            //Retrieve the revisions
            try
            {
                TeamFoundationServer tfs = new TeamFoundationServer(tfsToken.ServerUrl, tfsToken.Credentials);
                if (tfs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server at URL: " + tfsToken.ServerUrl);
                }
                VersionControlServer vcs = (VersionControlServer)tfs.GetService(typeof(VersionControlServer));
                if (vcs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server Version Control Server");
                }

                //Use the built-in TFS function to retrieve the revision history for a the file
                IEnumerable versions = vcs.QueryHistory(fileKey, VersionSpec.Latest, 0, RecursionType.None, null, null, null, int.MaxValue, true, false);

                //Next we'll need to convert this into an array of VersionControlRevision objects
                List<VersionControlRevision> revisions = new List<VersionControlRevision>();
                foreach (Changeset changeset in versions)
                {
                    VersionControlRevision revision = new VersionControlRevision();
                    revision.Name = changeset.ChangesetId.ToString();
                    revision.RevisionKey = changeset.ChangesetId.ToString();
                    revision.Author = changeset.Committer;
                    revision.UpdateDate = changeset.CreationDate;
                    revision.Message = changeset.Comment;
                    this.SetRevisionFlags(revision, changeset);
                    revisions.Add(revision);
                }
                tfs.Dispose();

                //Apply any filters
                if (filters != null)
                {
                    List<VersionControlRevision> filteredRevisions = new List<VersionControlRevision>();
                    foreach (VersionControlRevision revision in revisions)
                    {
                        bool matches = true;
                        if (filters["Name"] != null)
                        {
                            string filterName = (string)filters["Name"];
                            // Name is the changeset id as text, so this is a substring test: "5"
                            // keeps 5, 15 and 50.
                            if (!revision.Name.Contains(filterName))
                            {
                                matches = false;
                            }
                        }
                        if (filters["Author"] != null)
                        {
                            string filterAuthor = (string)filters["Author"];
                            // Substring tests are case-sensitive, so "smith" does not match
                            // "Smith".
                            if (!revision.Author.Contains(filterAuthor))
                            {
                                matches = false;
                            }
                        }
                        if (filters["Message"] != null)
                        {
                            string filterMessage = (string)filters["Message"];
                            // A changeset with a null comment does not match a message filter.
                            if (revision.Message == null || !revision.Message.Contains(filterMessage))
                            {
                                matches = false;
                            }
                        }
                        if (filters["UpdateDate"] != null)
                        {
                            DateRange filterRange = (DateRange)filters["UpdateDate"];
                            if (filterRange.StartDate.HasValue)
                            {
                                // The start bound is also cut to midnight, so a StartDate of 5
                                // March 15:00 still admits a revision from 5 March 09:00.
                                if (revision.UpdateDate < filterRange.StartDate.Value.Date)
                                {
                                    matches = false;
                                }
                            }
                            if (filterRange.EndDate.HasValue)
                            {
                                // The end day is kept whole: with EndDate 5 March, a revision
                                // made on 5 March at 10:00 passes, one on 6 March does not.
                                if (revision.UpdateDate >= filterRange.EndDate.Value.Date.AddDays(1))
                                {
                                    matches = false;
                                }
                            }
                        }
                        if (filters["ContentChanged"] != null)
                        {
                            string filterContentChanged = (string)filters["ContentChanged"];
                            // Only "Y" or "N" filter anything. Any other value keeps every
                            // revision.
                            if ((revision.ContentChanged && filterContentChanged == "N") || (!revision.ContentChanged && filterContentChanged == "Y"))
                            {
                                matches = false;
                            }
                        }
                        if (filters["PropertiesChanged"] != null)
                        {
                            string filterPropertiesChanged = (string)filters["PropertiesChanged"];
                            // The same Y/N rule applies: "Y" keeps revisions with property
                            // changes, "N" keeps those without, and other values keep all.
                            if ((revision.PropertiesChanged && filterPropertiesChanged == "N") || (!revision.PropertiesChanged && filterPropertiesChanged == "Y"))
                            {
                                matches = false;
                            }
                        }
                        if (matches)
                        {
                            filteredRevisions.Add(revision);
                        }
                    }
                    revisions = filteredRevisions;
                }

                //Add our sorting here too
                if (String.IsNullOrEmpty(sortProperty))
                {
                    // With no sort property the type's default ordering is used, and sortAscending
                    // has no effect.
                    revisions.Sort();
                }
                else
                {
                    // A sort property not named in these tests leaves the list in the order the
                    // server returned it.
                    if (sortProperty == "Name") { revisions.Sort((sortAscending) ? VersionControlRevision.NameAscComparison : VersionControlRevision.NameDescComparison); }
                    if (sortProperty == "Author") { revisions.Sort((sortAscending) ? VersionControlRevision.AuthorAscComparison : VersionControlRevision.AuthorDescComparison); }
                    if (sortProperty == "Message") { revisions.Sort((sortAscending) ? VersionControlRevision.MessageAscComparison : VersionControlRevision.MessageDescComparison); }
                    if (sortProperty == "UpdateDate") { revisions.Sort((sortAscending) ? VersionControlRevision.UpdateDateAscComparison : VersionControlRevision.UpdateDateDescComparison); }    
                    if (sortProperty == "ContentChanged") { revisions.Sort((sortAscending) ? VersionControlRevision.ContentChangedAscComparison : VersionControlRevision.ContentChangedDescComparison); }
                    if (sortProperty == "PropertiesChanged") { revisions.Sort((sortAscending) ? VersionControlRevision.PropertiesChangedAscComparison : VersionControlRevision.PropertiesChangedDescComparison); }
                }

                return revisions;
            }
            catch (VersionControlAuthenticationException exception)            
            {
                throw exception;
            }
            catch (Exception exception)
            {
                applicationEventLog.WriteEntry(exception.GetType().ToString() + ": " + exception.Message + " - " + exception.StackTrace, EventLogEntryType.Error);
                throw new VersionControlGeneralException("Unable to retrieve revisions from TFS repository", exception);
            }
        }

        /// <summary>
        /// Retrieves a list of all commits/revisions that are associated with a specific artifact
        /// </summary>
        /// <param name="token">The connection token</param>
        /// <param name="artifactPrefix">The artifact prefix/type to look for (e.g. IN)</param>
        /// <param name="artifactId">The id of the artifact to look for</param>
        /// <returns>List of revision objects</returns>
        public List<VersionControlRevision> RetrieveRevisionsForArtifact(object token, String artifactPrefix, int artifactId)
        {
            // The whole project history is fetched, unfiltered, on every call, and matching
            // happens locally. The cost grows with the total number of changesets, not with the
            // number of matches.
            List<VersionControlRevision> allRevisions = this.RetrieveRevisions(token, "", true, null);
            // The pattern allows any run of leading zeros before the id, so for prefix IN and id
            // 42 both "[IN:42]" and "[IN:0042]" match. As in the parser in
            // RetrieveAssociationsForRevision, the prefix matches in any case, so "[in:42]" is
            // found too.
            Regex regex = new Regex("\\[" + artifactPrefix + ":[0]*" + artifactId.ToString() +"\\]", RegexOptions.IgnoreCase);
            List<VersionControlRevision> filteredRevisions = new List<VersionControlRevision>();

            foreach (VersionControlRevision revision in allRevisions)
            {
                // Changesets with a null or empty comment can carry no tag and are skipped before
                // matching.
                if (!String.IsNullOrEmpty(revision.Message))
                {
                    if (regex.Match(revision.Message).Success)
                    {
                        filteredRevisions.Add(revision);
                    }
                }
            }

            return filteredRevisions;
        }

        /// <summary>
        /// Gets all the artifact associations for a single revision(commit)
        /// </summary>
        /// <param name="token">The connection token</param>
        /// <param name="revisionKey">The key of the revision</param>
        /// <returns>List of revision associations</returns>
        public List<VersionControlRevisionAssociation> RetrieveAssociationsForRevision(object token, string revisionKey)
        {
            //We need to get the revision to extract its comment text
            try
            {
                VersionControlRevision revision = this.RetrieveRevision(token, revisionKey);
                if (revision == null)
                {
                    // A null result means no revision, as opposed to an empty list, which means
                    // the comment has no tags.
                    return null;
                }
                string comment = revision.Message;
                List<VersionControlRevisionAssociation> associations = new List<VersionControlRevisionAssociation>();

                if (!String.IsNullOrEmpty(comment))
                {
                    // A tag is a prefix of two or more letters, a colon and digits, all inside
                    // square brackets. IgnoreCase makes "[in:7]" count as well as "[IN:7]". A
                    // comment "Fixes [IN:12] and [RQ:3]" yields two associations, one per tag, in
                    // the order they appear. A repeated tag yields a repeated association.
                    Regex tagRegex = new Regex(@"\[([A-Z]{2,}):([0-9]+)\]", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    MatchCollection tagMatches = tagRegex.Matches(comment);

                    foreach (Match tagMatch in tagMatches)
                    {
                        VersionControlRevisionAssociation association = new VersionControlRevisionAssociation();
                        // The digit group has no length limit. A tag with more digits than an
                        // Int32 can hold makes Parse throw OverflowException, and the catch below
                        // only handles VersionControlArtifactNotFoundException.
                        association.ArtifactId = Int32.Parse(tagMatch.Groups[2].Value);
                        association.ArtifactTypePrefix = tagMatch.Groups[1].Value;
                        association.AssociationDate = revision.UpdateDate;
                        // Associations found from tags carry no comment text of their own. Their
                        // date is the changeset's creation date.
                        association.Comment = "";
                        association.RevisionKey = revisionKey;
                        associations.Add(association);
                    }
                }
                return associations;
            }
            catch (VersionControlArtifactNotFoundException)
            {
                // An unknown revision also gives null rather than an exception.
                return null;
            }
        }

        /// <summary>
        /// Retrieves the information about a specific commit/revision
        /// </summary>
        /// <param name="token">The connection token</param>
        /// <param name="revisionKey">The key of the revision</param>
        /// <returns>A revision object</returns>
        public VersionControlRevision RetrieveRevision(object token, string revisionKey)
        {
            //Make sure we have the correct connection type passed
            if (token.GetType() != typeof(TfsToken))
            {
                throw new VersionControlGeneralException("The passed in token is not of the correct type");
            }
            TfsToken tfsToken = (TfsToken)token;
            if (String.IsNullOrEmpty(tfsToken.ServerUrl))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the server URL");
            }
            if (String.IsNullOrEmpty(tfsToken.ProjectName))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the project server path");
            }

            //Retrieve the revision
            try
            {
                int revision;
                if (!Int32.TryParse(revisionKey, out revision))
                {
                    // This is thrown inside the try, but the general-exception catch below
                    // rethrows it as it is, so bad keys are not written to the event log.
                    throw new VersionControlGeneralException("Revision key '" + revisionKey + "' is not a valid changeset id. Needs to be an integer value.");
                }

                TeamFoundationServer tfs = new TeamFoundationServer(tfsToken.ServerUrl, tfsToken.Credentials);
                if (tfs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server at URL: " + tfsToken.ServerUrl);
                }
                VersionControlServer vcs = (VersionControlServer)tfs.GetService(typeof(VersionControlServer));
                if (vcs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server Version Control Server");
                }

                Changeset changeset = vcs.GetChangeset(revision);
                if (changeset == null)
                {
                    throw new VersionControlArtifactNotFoundException("Could not find revision '" + revisionKey + "'");
                }

                //Create our corresponding object
                VersionControlRevision versionRevision = new VersionControlRevision();
                // Name and key are both the changeset id as text, so filters and sorting by name
                // work on the number's digits.
                versionRevision.Name = changeset.ChangesetId.ToString();
                versionRevision.RevisionKey = changeset.ChangesetId.ToString();
                versionRevision.Author = changeset.Committer;
                versionRevision.UpdateDate = changeset.CreationDate;
                versionRevision.Message = changeset.Comment;
                this.SetRevisionFlags(versionRevision, changeset);

                tfs.Dispose();

                //Return the synthesized revision
                return versionRevision;
            }
            catch (VersionControlAuthenticationException exception)
            {
                throw exception;
            }
            catch (VersionControlArtifactNotFoundException exception)
            {
                throw exception;
            }
            catch (VersionControlGeneralException exception)
            {
                // General errors, including a non-integer key, pass out unwrapped and unlogged.
                // Only unexpected ones are logged below.
                throw exception;
            }
            catch (Exception exception)
            {
                applicationEventLog.WriteEntry(exception.GetType().ToString() + ": " + exception.Message + " - " + exception.StackTrace, EventLogEntryType.Error);
                throw new VersionControlGeneralException("Unable to retrieve revisions from TFS repository", exception);
            }
        }

        /// <summary>
        /// Retrieves a list of all commits/revisions for the entire repository
        /// </summary>
        /// <param name="token">The connection token</param>        
        /// <param name="sortProperty">The property to sort by</param>
        /// <param name="sortAscending">Should the results be sorted ascending</param>        
        /// <param name="filters">Hashtable of filters to apply to the data</param>
        /// <returns>List of revision objects</returns>
        public List<VersionControlRevision> RetrieveRevisions(object token, string sortProperty, bool sortAscending, Hashtable filters)
        {
            //Make sure we have the correct connection type passed
            if (token.GetType() != typeof(TfsToken))
            {
                throw new VersionControlGeneralException("The passed in token is not of the correct type");
            }
            TfsToken tfsToken = (TfsToken)token;
            if (String.IsNullOrEmpty(tfsToken.ServerUrl))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the server URL");
            }
            if (String.IsNullOrEmpty(tfsToken.ProjectName))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the project server path");
            }

            //Retrieve the revisions
            try
            {
                TeamFoundationServer tfs = new TeamFoundationServer(tfsToken.ServerUrl, tfsToken.Credentials);
                if (tfs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server at URL: " + tfsToken.ServerUrl);
                }
                VersionControlServer vcs = (VersionControlServer)tfs.GetService(typeof(VersionControlServer));
                if (vcs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server Version Control Server");
                }

                //Use the built-in TFS function to retrieve the revision history for a the project
                IEnumerable changesets = vcs.QueryHistory(tfsToken.ProjectName, VersionSpec.Latest, 0, RecursionType.Full, null, null, null, int.MaxValue, true, false);

                //Next we'll need to convert this into an array of VersionControlRevision objects
                List<VersionControlRevision> revisions = new List<VersionControlRevision>();
                foreach (Changeset changeset in changesets)
                {
                    VersionControlRevision revision = new VersionControlRevision();
                    revision.Name = changeset.ChangesetId.ToString();
                    revision.RevisionKey = changeset.ChangesetId.ToString();
                    revision.Author = changeset.Committer;
                    revision.UpdateDate = changeset.CreationDate;
                    revision.Message = changeset.Comment;
                    this.SetRevisionFlags(revision, changeset);
                    revisions.Add(revision);
                }
                tfs.Dispose();

                //Apply any filters
                if (filters != null)
                {
                    List<VersionControlRevision> filteredRevisions = new List<VersionControlRevision>();
                    foreach (VersionControlRevision revision in revisions)
                    {
                        bool matches = true;
                        if (filters["Name"] != null)
                        {
                            string filterName = (string)filters["Name"];
                            if (!revision.Name.Contains(filterName))
                            {
                                matches = false;
                            }
                        }
                        if (filters["Author"] != null)
                        {
                            string filterAuthor = (string)filters["Author"];
                            if (!revision.Author.Contains(filterAuthor))
                            {
                                matches = false;
                            }
                        }
                        if (filters["Message"] != null)
                        {
                            string filterMessage = (string)filters["Message"];
                            // With a message filter set, a changeset with a null comment is left out.
                            if (revision.Message == null || !revision.Message.Contains(filterMessage))
                            {
                                matches = false;
                            }
                        }
                        if (filters["UpdateDate"] != null)
                        {
                            DateRange filterRange = (DateRange)filters["UpdateDate"];
                            if (filterRange.StartDate.HasValue)
                            {
                                if (revision.UpdateDate < filterRange.StartDate.Value.Date)
                                {
                                    matches = false;
                                }
                            }
                            if (filterRange.EndDate.HasValue)
                            {
                                // Revisions made at any time on the end day are in the range.
                                if (revision.UpdateDate >= filterRange.EndDate.Value.Date.AddDays(1))
                                {
                                    matches = false;
                                }
                            }
                        }
                        if (filters["ContentChanged"] != null)
                        {
                            string filterContentChanged = (string)filters["ContentChanged"];
                            if ((revision.ContentChanged && filterContentChanged == "N") || (!revision.ContentChanged && filterContentChanged == "Y"))
                            {
                                matches = false;
                            }
                        }
                        if (filters["PropertiesChanged"] != null)
                        {
                            string filterPropertiesChanged = (string)filters["PropertiesChanged"];
                            if ((revision.PropertiesChanged && filterPropertiesChanged == "N") || (!revision.PropertiesChanged && filterPropertiesChanged == "Y"))
                            {
                                matches = false;
                            }
                        }
                        if (matches)
                        {
                            filteredRevisions.Add(revision);
                        }
                    }
                    revisions = filteredRevisions;
                }

                //Add our sorting here too
                if (String.IsNullOrEmpty(sortProperty))
                {
                    revisions.Sort();
                }
                else
                {
                    // An unrecognised sort property leaves the list in server history order.
                    if (sortProperty == "Name") { revisions.Sort((sortAscending) ? VersionControlRevision.NameAscComparison : VersionControlRevision.NameDescComparison); }
                    if (sortProperty == "Author") { revisions.Sort((sortAscending) ? VersionControlRevision.AuthorAscComparison : VersionControlRevision.AuthorDescComparison); }
                    if (sortProperty == "Message") { revisions.Sort((sortAscending) ? VersionControlRevision.MessageAscComparison : VersionControlRevision.MessageDescComparison); }
                    if (sortProperty == "UpdateDate") { revisions.Sort((sortAscending) ? VersionControlRevision.UpdateDateAscComparison : VersionControlRevision.UpdateDateDescComparison); }
                    if (sortProperty == "ContentChanged") { revisions.Sort((sortAscending) ? VersionControlRevision.ContentChangedAscComparison : VersionControlRevision.ContentChangedDescComparison); }
                    if (sortProperty == "PropertiesChanged") { revisions.Sort((sortAscending) ? VersionControlRevision.PropertiesChangedAscComparison : VersionControlRevision.PropertiesChangedDescComparison); }
                }

                return revisions;
            }
            catch (VersionControlAuthenticationException exception)
            {
                throw exception;
            }
            catch (Exception exception)
            {
                applicationEventLog.WriteEntry(exception.GetType().ToString() + ": " + exception.Message + " - " + exception.StackTrace, EventLogEntryType.Error);
                throw new VersionControlGeneralException("Unable to retrieve revisions from TFS repository", exception);
            }
        }

        /// <summary>
        /// Retrieves a list of all files contained in a repository commit/revision
        /// </summary>
        /// <param name="token">The connection token</param>
        /// <param name="revisionKey">The key (URL) of the revision (in a tree form)</param>        
        /// <param name="sortProperty">The property to sort by</param>
        /// <param name="sortAscending">Should the results be sorted ascending</param>        
        /// <param name="filters">Hashtable of filters to apply to the data</param>
        /// <returns>List of file objects</returns>
        public List<VersionControlFile> RetrieveFilesForRevision(object token, string revisionKey, string sortProperty, bool sortAscending, Hashtable filters)
        {
            //Make sure we have the correct connection type passed
            if (token.GetType() != typeof(TfsToken))
            {
                throw new VersionControlGeneralException("The passed in token is not of the correct type");
            }
            TfsToken tfsToken = (TfsToken)token;
            if (String.IsNullOrEmpty(tfsToken.ServerUrl))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the server URL");
            }
            if (String.IsNullOrEmpty(tfsToken.ProjectName))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the project server path");
            }

            //Retrieve the files
            try
            {
                int revision;
                if (!Int32.TryParse(revisionKey, out revision))
                {
                    // Thrown inside the try. This method only catches not-found errors, so this
                    // and any server failure reach the caller without being logged.
                    throw new VersionControlGeneralException("Revision key '" + revisionKey + "' is not a valid changeset id. Needs to be an integer value.");
                }

                TeamFoundationServer tfs = new TeamFoundationServer(tfsToken.ServerUrl, tfsToken.Credentials);
                if (tfs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server at URL: " + tfsToken.ServerUrl);
                }
                VersionControlServer vcs = (VersionControlServer)tfs.GetService(typeof(VersionControlServer));
                if (vcs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server Version Control Server");
                }

                Changeset changeset = vcs.GetChangeset(revision);
                if (changeset == null)
                {
                    throw new VersionControlArtifactNotFoundException("Could not find revision '" + revisionKey + "'");
                }

                //Create our corresponding object
                List<VersionControlFile> files = new List<VersionControlFile>();
                foreach (Change change in changeset.Changes)
                {
                    // Changes without an item, and changes to folders, are left out, so a
                    // changeset touching only folders returns an empty list.
                    if (change.Item != null)
                    {
                        if (change.Item.ItemType == ItemType.File)
                        {
                            Item item = change.Item;

                            VersionControlFile file = new VersionControlFile();
                            file.FileKey = item.ServerItem;
                            file.Name = Path.GetFileName(item.ServerItem);
                            file.Author = changeset.Committer;
                            file.LastUpdated = changeset.CreationDate;
                            // The revision shown is the item's changeset id as reported by the
                            // change.
                            file.RevisionKey = item.ChangesetId.ToString();
                            file.Revision = item.ChangesetId.ToString();
                            // Kilobytes rounded up, as in RetrieveFile: 1025 bytes become 2.
                            file.Size = (int)Math.Ceiling((double)item.ContentLength / 1024);
                            // Each file's action comes from its own change type. Files listed by
                            // folder instead keep the default action.
                            file.Action = this.GetActionFromTfsChangeType(change.ChangeType);
                            files.Add(file);
                        }
                    }
                }

                tfs.Dispose();

                //Apply any filters
                if (filters != null)
                {
                    List<VersionControlFile> filteredFiles = new List<VersionControlFile>();
                    foreach (VersionControlFile file in files)
                    {
                        bool matches = true;
                        if (filters["Name"] != null)
                        {
                            string filterName = (string)filters["Name"];
                            if (!file.Name.Contains(filterName))
                            {
                                matches = false;
                            }
                        }
                        if (filters["Size"] != null)
                        {
                            int filterSize = (int)filters["Size"];
                            // The size filter is an exact match on the rounded kilobyte value, not
                            // a range, and the filter value must be a boxed int or the cast
                            // throws.
                            if (file.Size != filterSize)
                            {
                                matches = false;
                            }
                        }
                        if (filters["Author"] != null)
                        {
                            string filterAuthor = (string)filters["Author"];
                            if (!file.Author.Contains(filterAuthor))
                            {
                                matches = false;
                            }
                        }
                        if (filters["Revision"] != null)
                        {
                            string filterRevision = (string)filters["Revision"];
                            // The revision filter is a substring test on the changeset id: "12"
                            // matches 12, 112 and 120.
                            if (!file.Revision.Contains(filterRevision))
                            {
                                matches = false;
                            }
                        }
                        if (filters["Action"] != null)
                        {
                            string filterAction = (string)filters["Action"];
                            // The action filter matches against the enum name, so "Mod" keeps
                            // Modify and "e" keeps every action whose name contains an e.
                            if (!file.Action.ToString().Contains(filterAction))
                            {
                                matches = false;
                            }
                        }
                        if (filters["LastUpdated"] != null)
                        {
                            DateRange filterRange = (DateRange)filters["LastUpdated"];
                            if (filterRange.StartDate.HasValue)
                            {
                                if (file.LastUpdated < filterRange.StartDate.Value.Date)
                                {
                                    matches = false;
                                }
                            }
                            if (filterRange.EndDate.HasValue)
                            {
                                // As with revisions, files updated at any time on the end day are
                                // in the range.
                                if (file.LastUpdated >= filterRange.EndDate.Value.Date.AddDays(1))
                                {
                                    matches = false;
                                }
                            }
                        }
                        if (matches)
                        {
                            filteredFiles.Add(file);
                        }
                    }
                    files = filteredFiles;
                }

                //Add our sorting here too
                if (String.IsNullOrEmpty(sortProperty))
                {
                    files.Sort();
                }
                else
                {
                    // An unrecognised sort property leaves the files in the order built above.
                    if (sortProperty == "Name") { files.Sort((sortAscending) ? VersionControlFile.NameAscComparison : VersionControlFile.NameDescComparison); }
                    if (sortProperty == "Author") { files.Sort((sortAscending) ? VersionControlFile.AuthorAscComparison : VersionControlFile.AuthorDescComparison); }
                    if (sortProperty == "Revision") { files.Sort((sortAscending) ? VersionControlFile.RevisionAscComparison : VersionControlFile.RevisionDescComparison); }
                    if (sortProperty == "Size") { files.Sort((sortAscending) ? VersionControlFile.SizeAscComparison : VersionControlFile.SizeDescComparison); }
                    if (sortProperty == "LastUpdated") { files.Sort((sortAscending) ? VersionControlFile.LastUpdatedAscComparison : VersionControlFile.LastUpdatedDescComparison); }
                    if (sortProperty == "Action") { files.Sort((sortAscending) ? VersionControlFile.ActionAscComparison : VersionControlFile.ActionDescComparison); }
                }

                return files;
            }
            catch (VersionControlArtifactNotFoundException exception)
            {
                throw exception;
            }
        }

        /// <summary>
        /// Retrieves a list of all files contained in a specified folder
        /// </summary>
        /// <param name="token">The connection token</param>
        /// <param name="folderKey">The key (URL) of the folder/directory</param>
        /// <param name="sortProperty">The property to sort by</param>
        /// <param name="sortAscending">Should the results be sorted ascending</param>        
        /// <param name="filters">Hashtable of filters to apply to the data</param>
        /// <returns>List of file objects</returns>
        public List<VersionControlFile> RetrieveFilesByFolder(object token, string folderKey, string sortProperty, bool sortAscending, Hashtable filters)
        {
            //Make sure we have the correct connection type passed
            if (token.GetType() != typeof(TfsToken))
            {
                throw new VersionControlGeneralException("The passed in token is not of the correct type");
            }
            TfsToken tfsToken = (TfsToken)token;
            if (String.IsNullOrEmpty(tfsToken.ServerUrl))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the server URL");
            }
            if (String.IsNullOrEmpty(tfsToken.ProjectName))
            {
                throw new VersionControlGeneralException("The passed in token does not contain the project server path");
            }

            //Retrieve the file histories
            try
            {
                TeamFoundationServer tfs = new TeamFoundationServer(tfsToken.ServerUrl, tfsToken.Credentials);
                if (tfs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server at URL: " + tfsToken.ServerUrl);
                }
                VersionControlServer vcs = (VersionControlServer)tfs.GetService(typeof(VersionControlServer));
                if (vcs == null)
                {
                    throw new VersionControlGeneralException("Unable to access Team Foundation Server Version Control Server");
                }

                //Now create a list of file objects
                List<VersionControlFile> files = new List<VersionControlFile>();

                //Retrieve the files directly under this folder (one level query)
                ItemSet collection = vcs.GetItems(folderKey, VersionSpec.Latest, RecursionType.OneLevel, DeletedState.NonDeleted, ItemType.File);

                //Add files to the list
                foreach (Item item in collection.Items)
                {
                    //Generate the file object.
                    //Get the date and author of the file
                    Changeset changeset = vcs.GetChangeset(item.ChangesetId);
                    // If the changeset cannot be read, the file shows the current time and the
                    // author "Unknown" rather than failing.
                    DateTime lastUpdated = DateTime.Now;
                    string author = "Unknown";
                    if (changeset != null)
                    {
                        lastUpdated = changeset.CreationDate;
                        author = changeset.Committer;
                    }

                    //Create the version control file object
                    VersionControlFile file = new VersionControlFile();
                    file.FileKey = item.ServerItem;
                    file.Name = Path.GetFileName(item.ServerItem);
                    file.Author = author;
                    file.LastUpdated = lastUpdated;
                    file.RevisionKey = item.ChangesetId.ToString();
                    file.Revision = item.ChangesetId.ToString();
                    // Kilobytes rounded up, so a 1-byte file reports 1 and an empty one reports 0.
                    file.Size = (int)Math.Ceiling((double)item.ContentLength / 1024);

                    files.Add(file);
                }

                tfs.Dispose();

                //Apply any filters
                if (filters != null)
                {
                    List<VersionControlFile> filteredFiles = new List<VersionControlFile>();
                    foreach (VersionControlFile file in files)
                    {
                        bool matches = true;
                        if (filters["Name"] != null)
                        {
                            string filterName = (string)filters["Name"];
                            if (!file.Name.Contains(filterName))
                            {
                                matches = false;
                            }
                        }
                        if (filters["Size"] != null)
                        {
                            int filterSize = (int)filters["Size"];
                            if (file.Size != filterSize)
                            {
                                matches = false;
                            }
                        }
                        if (filters["Author"] != null)
                        {
                            string filterAuthor = (string)filters["Author"];
                            if (!file.Author.Contains(filterAuthor))
                            {
                                matches = false;
                            }
                        }
                        if (filters["Revision"] != null)
                        {
                            string filterRevision = (string)filters["Revision"];
                            if (!file.Revision.Contains(filterRevision))
                            {
                                matches = false;
                            }
                        }
                        if (filters["Action"] != null)
                        {
                            string filterAction = (string)filters["Action"];
                            if (!file.Action.ToString().Contains(filterAction))
                            {
                                matches = false;
                            }
                        }
                        if (filters["LastUpdated"] != null)
                        {
                            DateRange filterRange = (DateRange)filters["LastUpdated"];
                            if (filterRange.StartDate.HasValue)
                            {
                                if (file.LastUpdated < filterRange.StartDate.Value.Date)
                                {
                                    matches = false;
                                }
                            }
                            if (filterRange.EndDate.HasValue)
                            {
                                if (file.LastUpdated >= filterRange.EndDate.Value.Date.AddDays(1))
                                {
                                    matches = false;
                                }
                            }
                        }
                        if (matches)
                        {
                            filteredFiles.Add(file);
                        }
                    }
                    files = filteredFiles;
                }

                //Add our sorting here too
                if (String.IsNullOrEmpty(sortProperty))
                {
                    files.Sort();
                }
                else
                {
                    if (sortProperty == "Name") { files.Sort((sortAscending) ? VersionControlFile.NameAscComparison : VersionControlFile.NameDescComparison); }
                    if (sortProperty == "Author") { files.Sort((sortAscending) ? VersionControlFile.AuthorAscComparison : VersionControlFile.AuthorDescComparison); }
                    if (sortProperty == "Revision") { files.Sort((sortAscending) ? VersionControlFile.RevisionAscComparison : VersionControlFile.RevisionDescComparison); }
                    if (sortProperty == "Size") { files.Sort((sortAscending) ? VersionControlFile.SizeAscComparison : VersionControlFile.SizeDescComparison); }
                    if (sortProperty == "LastUpdated") { files.Sort((sortAscending) ? VersionControlFile.LastUpdatedAscComparison : VersionControlFile.LastUpdatedDescComparison); }
                    if (sortProperty == "Action") { files.Sort((sortAscending) ? VersionControlFile.ActionAscComparison : VersionControlFile.ActionDescComparison); }
                }

                return files;
            }
            catch (VersionControlAuthenticationException exception)
            {
                throw exception;
            }
            catch (Exception exception)
            {
                applicationEventLog.WriteEntry(exception.GetType().ToString() + ": " + exception.Message + " - " + exception.StackTrace, EventLogEntryType.Error);
                throw new VersionControlGeneralException("Unable to retrieve file entries from TFS repository", exception);
            }
        }
        #endregion

        #region Specialized Methods

        /// <summary>
        /// Retrieves the folder key of the parent folder.  By its very nature, the
        /// root folder has no parent folder, so returns an empty string.
        /// </summary>
        /// <param name="token">The connection token</param>
        /// <param name="folderKey">The folder key</param>
        /// <returns>The parent folder key</returns>
        public string RetrieveParentFolderKey(object token, string folderKey)
        {
            //If we want the root folder return an empty string, otherwise
            //we extract the parent folder by examining the URL
            if (folderKey == "$/")
            {
                return "";
            }

            // For "$/Proj/src" the parts are rejoined without the last one, giving "$/Proj" with
            // no trailing slash. For "$/Proj" the join gives "$", which is turned into "$/" below.
            string[] urlParts = folderKey.Split('/');                   
            string url = "";
            // A key without any slash yields an empty string, the same result as the root.
            if (urlParts.Length >= 2)
            {
                for (int i = 0; i < urlParts.Length - 1; i++)
                {
                    if (url == "")
                    {
                        url += urlParts[i];
                    }
                    else
                    {
                        url += "/" + urlParts[i];
                    }
                }
            }

            //Special case for binding at root folder due to SpiraPlan relative path bug				
            if (url == "$")
            {
                url = "$/";
            }
            return url;
        }

        #endregion

        /// <summary>
        /// Helper function that truncates a string to a maximum length
        /// </summary>
        /// <param name="input">The input string</param>
        /// <param name="maxLength">The maximum length to return</param>
        /// <returns>The truncated string</returns>
        public static string SafeSubstring(string input, int maxLength)
        {
            // A limit at or above the length returns the input unchanged. A negative limit makes
            // Substring throw, and a null input throws on Length.
            if (input.Length > maxLength)
            {
                return input.Substring(0, maxLength);
            }
            else
            {
                return (input);
            }
        }
    }
}
