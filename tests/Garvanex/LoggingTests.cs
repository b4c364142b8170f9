/*
 * Tests for the logging Writer, its text file, event log and SMTP sinks, its three formatters, and
 * the SMTP client. They run against real files, a local event log folder and a Python SMTP server
 * started inside the test. NewContext builds an application context with fixed values that the
 * tests search for in the output. EntryWithSqlAndRequest builds one exception entry, carrying a
 * stored procedure command and an HTTP request, that the formatter tests share.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using System.Xml.Linq;
using Garvanex.Logging.Entries;
using Garvanex.Logging.Sinks;
using Xunit;

namespace Garvanex.Tests
{
    /// <summary>
    /// An SMTP server on loopback (Debian's aiosmtpd) that keeps the mails in a maildir; given a
    /// user name and password, it takes mails only after a log-in with them (smtp_auth.py).
    /// </summary>
    public sealed class SmtpServer : IDisposable
    {
        /// <summary>
        /// This is the loopback port the server process is told to listen on, chosen before the
        /// process starts.
        /// </summary>
        public readonly int Port;
        public readonly string MailDir = Path.Combine(Path.GetTempPath(), "mail" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        public SmtpServer(string username = null, string password = null)
        {
            // Binding to port 0 lets the system choose a free port; the listener is stopped so the
            // Python process can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The authenticating script is found by a path relative to the test output folder and
            // gets the port, maildir, user name and password as arguments.
            string arguments = username == null ? "-m aiosmtpd -n -l 127.0.0.1:" + Port + " -c aiosmtpd.handlers.Mailbox " + MailDir
                : string.Join(" ", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../Garvanex/smtp_auth.py"), Port, MailDir, username, password);
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3", arguments) { UseShellExecute = false });
            // Tries to connect up to 100 times, 100 ms apart, about ten seconds in all; if no
            // attempt succeeds, the constructor returns without error.
            for (int i = 0; i < 100; i++)
            {
                try { new TcpClient("127.0.0.1", Port).Close(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public string[] Mails(int count)
        {
            // Polls the maildir's new folder, up to 100 times at 100 ms, until it holds at least
            // count files, then reads whatever files are there.
            for (int i = 0; i < 100 && (!Directory.Exists(MailDir + "/new") || Directory.GetFiles(MailDir + "/new").Length < count); i++)
            {
                Thread.Sleep(100);
            }
            return Directory.GetFiles(MailDir + "/new").Select(File.ReadAllText).ToArray();
        }

        /// <summary>
        /// Only the Python process is stopped; the maildir stays on disk.
        /// </summary>
        public void Dispose() { process.Kill(); }
    }

    public class LoggingTests
    {
        public static Context NewContext()
        {
            // The application name, machine and OS values here are what the formatter tests look
            // for, and the application name fills the {Application} token in file paths.
            return new Context(Guid.NewGuid(), "Tests", new ApplicationContext("GarvanexTests", "machine1", "Unix 6", "4.0", "1.0.0.0"), new UserContext());
        }

        [Fact]
        public void WriterSendsExceptionsAndTracesToTheirOwnSinks()
        {
            string folder = Garvanex.Tests.Programs.ProgramsCollection.TempFolder();
            SinkCollection exceptions = new SinkCollection();
            // {yyyyMMdd} in the path is filled with the date, which the test rebuilds with
            // DateTime.Now to find the file.
            exceptions.Add(new TextFile(new Garvanex.Logging.Sinks.Configuration.TextFile(new FormatText(), folder + "/errors_{yyyyMMdd}.log")));
            SinkCollection traces = new SinkCollection();
            traces.Add(new TextFile(new Garvanex.Logging.Sinks.Configuration.TextFile(new FormatText(), folder + "/{Application}.log")));
            // Exception sinks come first and trace sinks second. The entry built from an exception
            // goes only to the first set, and the entry built from a source and message goes only
            // to the second.
            Writer writer = new Writer(exceptions, traces);

            writer.Write(new Entry(NewContext(), new InvalidOperationException("broken")));
            writer.Write(new Entry(NewContext(), "Worker.Run", "step one"));

            string errors = File.ReadAllText(folder + "/errors_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            string trace = File.ReadAllText(folder + "/GarvanexTests.log");
            Assert.Contains("EXECPTION: broken", errors);
            Assert.DoesNotContain("step one", errors);
            Assert.Contains("Worker.Run", trace);
            Assert.Contains("step one", trace);
            Assert.DoesNotContain("broken", trace);
        }

        [Fact]
        public void TextFileRollsOverPastMaxSize()
        {
            string folder = Garvanex.Tests.Programs.ProgramsCollection.TempFolder();
            Garvanex.Logging.Sinks.Configuration.TextFile config = new Garvanex.Logging.Sinks.Configuration.TextFile(new FormatText(), folder + "/trace.log");
            // This tiny limit is already passed after one entry, so each later write starts a new
            // numbered file: trace.log, then trace__1.log, then trace__2.log.
            config.MaxSize = 0.0001m;
            TextFile sink = new TextFile(config);

            sink.Write(new Entry(NewContext(), "a", "first"));
            sink.Write(new Entry(NewContext(), "a", "second"));
            sink.Write(new Entry(NewContext(), "a", "third"));

            Assert.Contains("first", File.ReadAllText(folder + "/trace.log"));
            Assert.Contains("second", File.ReadAllText(folder + "/trace__1.log"));
            Assert.Contains("third", File.ReadAllText(folder + "/trace__2.log"));
        }

        [Fact]
        public void EventLogSinkWritesToTheLocalEventLog()
        {
            string folder = Garvanex.Tests.Programs.ProgramsCollection.TempFolder();
            // With local:folder, Mono keeps the event log as files under that folder, which the
            // test then reads back.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            Garvanex.Logging.Sinks.EventLog sink = new Garvanex.Logging.Sinks.EventLog(new Garvanex.Logging.Sinks.Configuration.EventLog(new FormatText(), "GarvanexLog", "."));

            sink.Write(new Entry(NewContext(), new Exception("event failure")));
            sink.Write(new Entry(NewContext(), "a", "event trace"));

            // Every file under the folder is read, since the layout of the event log files is left
            // to Mono.
            string written = string.Join("", Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
            Assert.Contains("event failure", written);
            Assert.Contains("event trace", written);
        }

        [Fact]
        public void SmtpSinkAndClientSendMail()
        {
            using (SmtpServer server = new SmtpServer())
            {
                // An empty user name and password make the sink send without logging in.
                Garvanex.Logging.Sinks.Configuration.Smtp config = new Garvanex.Logging.Sinks.Configuration.Smtp(new FormatText(), "127.0.0.1", server.Port, "", "", "app@garvanex.test");
                config.AddressTo.Add("ops@garvanex.test");
                new Garvanex.Logging.Sinks.Smtp(config).Write(new Entry(NewContext(), "Job", "nightly run done"));

                Garvanex.Smtp.Client client = new Garvanex.Smtp.Client();
                client.SmtpServer = "127.0.0.1";
                client.SmtpPort = server.Port;
                client.AddressFrom = "app@garvanex.test";
                client.AddressTo.Add("dev@garvanex.test");
                client.Subject = "async mail";
                client.Body = "sent in the background";
                client.Async = true;
                ManualResetEvent sent = new ManualResetEvent(false);
                Exception error = null;
                // With Async set, the result of Send arrives through SendComplete; the test waits
                // up to ten seconds for it and requires a null Error.
                client.SendComplete += (sender, e) => { error = e.Error; sent.Set(); };
                Assert.Equal(1, client.Send());
                Assert.True(sent.WaitOne(10000));
                Assert.Null(error);

                string[] mails = server.Mails(2);
                // The sink's mail holds its recipient, a short form starting with Trace - followed
                // by the message, and the source name Job.
                Assert.Contains(mails, m => m.Contains("To: ops@garvanex.test") && m.Contains("Trace - nightly run done") && m.Contains("Job"));
                Assert.Contains(mails, m => m.Contains("To: dev@garvanex.test") && m.Contains("sent in the background"));

                string attachment = Path.Combine(Garvanex.Tests.Programs.ProgramsCollection.TempFolder(), "report.txt");
                File.WriteAllText(attachment, "first report");
                client.Async = false;
                client.Attach.Add(attachment);
                client.Send();
                // Overwriting the file straight after a synchronous Send shows that the attachment
                // is no longer held open.
                File.WriteAllText(attachment, "the file is free once sent");
                Assert.Contains(server.Mails(3), m => m.Contains("report.txt"));
            }

            using (SmtpServer server = new SmtpServer("mailer", "s3cret"))
            {
                // The same sink, given a user name and password, must log in before this server
                // accepts the mail.
                Garvanex.Logging.Sinks.Configuration.Smtp config = new Garvanex.Logging.Sinks.Configuration.Smtp(new FormatText(), "127.0.0.1", server.Port, "mailer", "s3cret", "app@garvanex.test");
                config.AddressTo.Add("auth@garvanex.test");
                new Garvanex.Logging.Sinks.Smtp(config).Write(new Entry(NewContext(), "Job", "logged in"));

                Assert.Contains(server.Mails(1), m => m.Contains("To: auth@garvanex.test") && m.Contains("Trace - logged in"));
            }
        }

        private static Entry EntryWithSqlAndRequest()
        {
            Entry entry = new Entry(NewContext(), new ApplicationException("sql failed"));
            SqlCommand cmd = new SqlCommand("usp_GetOrder");
            // The command mixes an input value, a DBNull input and an output parameter, and the
            // request has a query string, so the formatter tests can see how each kind is written.
            cmd.Parameters.AddWithValue("@id", 7);
            cmd.Parameters.Add(new SqlParameter("@note", DBNull.Value));
            cmd.Parameters.Add(new SqlParameter("@total", SqlDbType.Int) { Direction = ParameterDirection.Output, Value = 12 });
            entry.SqlCmd = cmd;
            entry.HttpRequest = new HttpRequest("", "http://crm.test/orders/list.aspx", "page=2&sort=name");
            return entry;
        }

        [Fact]
        public void TextFormatterWritesContextExceptionSqlAndRequest()
        {
            Entry entry = EntryWithSqlAndRequest();

            // WriteFull turns the command into runnable SQL: the output parameter is declared, set
            // with SELECT to its value and passed with OUTPUT, DBNull prints as NULL, and values
            // are quoted.
            string text = new FormatText().WriteFull(entry);

            Assert.Contains("CONTEXT: " + entry.Context.Id, text);
            Assert.Contains("MACHINE: machine1 - Unix 6", text);
            Assert.Contains("EXECPTION: sql failed", text);
            Assert.Contains("DECLARE @total INT", text);
            Assert.Contains("SELECT @total='12'", text);
            Assert.Contains("EXEC usp_GetOrder @id='7', @note=NULL, @total=@total OUTPUT", text);
            Assert.Contains("HTTP REQUEST: page=2&sort=name", text);
            // WriteShort for an exception entry starts with Error! and the message, followed by
            // the application and machine.
            Assert.StartsWith("Error! - sql failed: GarvanexTests(machine1/", new FormatText().WriteShort(entry));
        }

        [Fact]
        public void SensitiveFormatterLeavesOutSqlAndCutsTheShortForm()
        {
            Entry entry = EntryWithSqlAndRequest();

            // The sensitive formatter keeps the exception but leaves out the SQL and writes only
            // the request path, without its query string.
            string text = new FormatTextSensitive().WriteFull(entry);
            string shortText = new FormatTextSensitive().WriteShort(new Entry(NewContext(), "a", "a long trace message that goes well past the sixty characters allowed"));

            Assert.Contains("EXECPTION: sql failed", text);
            Assert.DoesNotContain("usp_GetOrder", text);
            Assert.Contains("HTTP REQUEST: /orders/list.aspx", text);
            Assert.DoesNotContain("page=2", text);
            // The short form is capped at 60 characters and ends with ... when the message is cut.
            Assert.True(shortText.Length <= 60);
            Assert.StartsWith("Trace - GarvanexTests(machine1) : a long", shortText);
            Assert.EndsWith("...", shortText);
        }

        [Fact]
        public void XmlFormatterEncodesEachPart()
        {
            Entry entry = EntryWithSqlAndRequest();
            entry.Ex.Data["order"] = "7";
            // A user name with a quote, an ampersand and angle brackets checks that attribute
            // values are escaped, so the XML still parses and reads back unchanged.
            entry.Context.User.Username = "O'Neil & \"Co\" <sales>";

            string xml = new FormatXml().WriteFull(entry);
            XElement parsed = XElement.Parse(xml);

            Assert.StartsWith("<entry type=\"Exception\" requestId=\"" + entry.Context.Id + "\" >", xml);
            Assert.Contains("<machine id=\"machine1\" os=\"Unix 6\" />", xml);
            Assert.Equal("O'Neil & \"Co\" <sales>", (string)parsed.Element("context").Element("session").Attribute("username"));
            // The message element holds the URL-encoded message, where the space becomes +,
            // followed by the exception's Data entries as key=value lines.
            Assert.Contains("<message>sql+failed" + Environment.NewLine + "Data:" + Environment.NewLine + "order=7" + Environment.NewLine + "</message>", xml);
            Assert.Contains("<sql>" + HttpUtility.UrlEncode("DECLARE @total INT"), xml);
            Assert.Contains(HttpUtility.UrlEncode("EXEC usp_GetOrder @id='7'"), xml);
            // SQL and request parts are URL-encoded, so /, = and & appear as %2f, %3d and %26.
            Assert.Contains("<httpRequest><uri>%2forders%2flist.aspx</uri><parameters>page%3d2%26sort%3dname</parameters></httpRequest>", xml);
            Assert.EndsWith("</entry>", xml);
        }
    }
}
