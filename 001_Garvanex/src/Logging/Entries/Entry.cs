using System;
using System.Data.Common;
using System.Web;

namespace Garvanex.Logging.Entries
{
    /// <summary>
    /// One log entry: an exception, or a trace message from a named source, with the context it
    /// was written in.
    /// </summary>
    public class Entry
    {
        public enum EntryType
        {
            Exception,
            Trace
        }

        public EntryType Type;
        public Context Context;
        public Exception Ex;
        public DbCommand SqlCmd;
        public HttpRequest HttpRequest;
        public string Src;
        public string Msg;

        public Entry(Context context, Exception ex)
        {
            this.Type = EntryType.Exception;
            this.Context = context;
            this.Ex = ex;
        }

        public Entry(Context context, string source, string message)
        {
            this.Type = EntryType.Trace;
            this.Context = context;
            this.Src = source;
            this.Msg = message;
        }
    }

    /// <summary>
    /// Where an entry comes from: a session id, its source, the application and the user.
    /// </summary>
    public class Context
    {
        public Guid Id;
        public string Source;
        public ApplicationContext Application;
        public UserContext User;

        public Context(Guid id, string source, ApplicationContext application, UserContext user)
        {
            this.Id = id;
            this.Source = source;
            this.Application = application;
            this.User = user;
        }
    }

    /// <summary>
    /// The application, machine and runtime an entry was written on.
    /// </summary>
    public class ApplicationContext
    {
        public string Name;
        public string MachineId;
        public string OsVersion;
        public string DotNetVersion;
        public string Build;

        public ApplicationContext(string name, string machineId, string osVersion, string dotNetVersion, string build)
        {
            this.Name = name;
            this.MachineId = machineId;
            this.OsVersion = osVersion;
            this.DotNetVersion = dotNetVersion;
            this.Build = build;
        }
    }

    /// <summary>
    /// The user the process runs as: DOMAIN\user, and whether the session is interactive.
    /// </summary>
    public class UserContext
    {
        public string Username;
        public string Info;

        public UserContext()
        {
            this.Username = Environment.UserDomainName + "\\" + Environment.UserName;
            this.Info = Environment.UserInteractive ? "Interactive" : "Non-interactive";
        }
    }
}
