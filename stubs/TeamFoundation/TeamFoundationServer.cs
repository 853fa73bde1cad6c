// Stand-in for the TFS client library's server connection. The url is the path (or file:// URI)
// of a repository file on this machine, read as the server's history; sign-in is not rebuilt.
using System;
using System.Net;
using System.Xml.Linq;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace Microsoft.TeamFoundation.Client
{
    public class TeamFoundationServer : IDisposable
    {
        private readonly VersionControlServer versionControlServer;

        public TeamFoundationServer(string url) : this(url, null)
        {
        }

        public TeamFoundationServer(string url, ICredentials credentials)
        {
            string path = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
            this.versionControlServer = new VersionControlServer(XDocument.Load(path));
        }

        public object GetService(Type serviceType)
        {
            return serviceType == typeof(VersionControlServer) ? this.versionControlServer : null;
        }

        public void Dispose()
        {
        }
    }
}
