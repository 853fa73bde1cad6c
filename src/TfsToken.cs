/*
 * Bundles a server address, network credentials and project name into one settable object, filled
 * either empty or all at once by a constructor.
 */
using System.Net;

namespace Branonor.SpiraTest.PlugIns.TfsProvider
{
    public class TfsToken
    {
        /// <summary>
        /// Leaves both strings empty rather than null, while Credentials stays null until set.
        /// </summary>
        public TfsToken()
        {
            this.ServerUrl = "";
            this.Credentials = null;
            this.ProjectName = "";
        }
        /// <summary>
        /// Stores the arguments as given, without checks, so null arguments stay null.
        /// </summary>
        public TfsToken(string serverUrl, NetworkCredential credentials, string projectName)
        {
            this.ServerUrl = serverUrl;
            this.Credentials = credentials;
            this.ProjectName = projectName;
        }
        public NetworkCredential Credentials
        {
            get;
            set;
        }
        public string ServerUrl
        {
            get;
            set;
        }
        public string ProjectName
        {
            get;
            set;
        }
    }
}
