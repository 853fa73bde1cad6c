// Stand-in for the host's plug-in contract: the exceptions that a plug-in passes out to the host.
using System;

namespace Branonor.SpiraTest.PlugIns
{
    public class VersionControlAuthenticationException : Exception
    {
        public VersionControlAuthenticationException(string message) : base(message) { }
        public VersionControlAuthenticationException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class VersionControlGeneralException : Exception
    {
        public VersionControlGeneralException(string message) : base(message) { }
        public VersionControlGeneralException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class VersionControlArtifactNotFoundException : Exception
    {
        public VersionControlArtifactNotFoundException(string message) : base(message) { }
        public VersionControlArtifactNotFoundException(string message, Exception innerException) : base(message, innerException) { }
    }
}
