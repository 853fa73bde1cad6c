using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Branonor.SpiraTest.PlugIns.TfsProvider;
using Xunit;

// The plug-in keeps its event log in a static field, so the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Branonor.SpiraTest.PlugIns.Tests
{
    /// <summary>
    /// Calls the plug-in as the host does: Initialize with an event log, then the job's call with the token
    /// </summary>
    public abstract class PlugInTest
    {
        protected static readonly string RepositoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "repository.xml");
        protected readonly IVersionControlPlugIn plugIn = new VersionControlPlugIn();
        protected readonly EventLog eventLog;

        protected PlugInTest()
        {
            // Mono keeps the entries as files in this folder
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Path.GetTempPath(), "TfsProvider.Tests.EventLog"));
            if (!EventLog.SourceExists("TfsProvider.Tests"))
            {
                EventLog.CreateEventSource("TfsProvider.Tests", "Application");
            }
            this.eventLog = new EventLog("Application", ".", "TfsProvider.Tests");
        }

        protected object Connect(string url = null, string user = "alice", string project = "Web")
        {
            return this.plugIn.Initialize(url ?? RepositoryPath, new NetworkCredential(user, "secret"), new Dictionary<string, string>(), this.eventLog, project, null, null, null, null);
        }

        protected static Hashtable Filter(string name, object value)
        {
            Hashtable filters = new Hashtable();
            filters[name] = value;
            return filters;
        }

        protected static string Names(IEnumerable<VersionControlRevision> revisions)
        {
            return String.Join(",", revisions.Select(r => r.Name));
        }

        protected static string Names(IEnumerable<VersionControlFile> files)
        {
            return String.Join(",", files.Select(f => f.Name));
        }
    }
}
