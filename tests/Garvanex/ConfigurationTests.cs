/*
 * Tests for the Garvanex.Configuration AppSettings base class, run through a TestSettings subclass
 * that points it at config files written beside the test runner's own config. The tests cover
 * reading application, appSettings, logging sinks and encrypted connection strings; choosing a
 * settings block by machine name; a missing file; and saving changes into the loaded XML. Each
 * file name carries a new Guid, so tests never read another test's file.
 */
using System;
using System.IO;
using Garvanex.Configuration;
using Garvanex.Cryptography;
using Xunit;

namespace Garvanex.Tests
{
    /// <summary>
    /// A caller's settings class over a config file written by the test beside the runner.
    /// </summary>
    public class TestSettings : AppSettings
    {
        /// <summary>
        /// Only the bare file name is kept. The first test writes its file into a Configuration
        /// subfolder and still loads it by this name.
        /// </summary>
        private readonly string fileName;

        /// <summary>
        /// The field is set before LoadConfiguration runs, because loading asks GetConfigFileName
        /// for the file.
        /// </summary>
        public TestSettings(string fileName) { this.fileName = fileName; LoadConfiguration(); }

        public string Id { get { return SettingsId; } }

        public System.Xml.XmlDocument Xml { get { return ConfigXml; } }

        protected override string GetConfigFileName() { return fileName; }

        /// <summary>
        /// Returns db@wsUrl, so a test can see which arguments the base class passed when it built
        /// a remote connection's token.
        /// </summary>
        protected override string GenerateRemoteDataAccessToken(string wsUrl, string db) { return db + "@" + wsUrl; }

        /// <summary>
        /// Writes a config file under the runner's folder (or a subfolder of it) and returns its name.
        /// </summary>
        public static string Write(string body, string subFolder = "")
        {
            string name = "Garvanex." + Guid.NewGuid().ToString("N") + ".config";
            // The folder is the one holding the AppDomain's configuration file, with the optional
            // subfolder appended.
            string folder = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile), subFolder);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), "<configuration>" + body + "</configuration>");
            return name;
        }

        public static string Block(string id, string inner = "")
        {
            // Every block turns on Verbose logging and sets a key named block to the block id, so
            // a test can tell which block was loaded.
            return "<settings id='" + id + "'><appSettings><add key='block' value='" + id + "'/></appSettings><Garvanex.Logging Mode='Verbose'/>" + inner + "</settings>";
        }
    }

    public class ConfigurationTests
    {
        [Fact]
        public void LoadReadsSettingsLoggingSinksAndDecryptedConnections()
        {
            // The connection string is written encrypted, and the loaded settings must give it
            // back as plain text.
            string secret = new Crypto().Rijndael("Server=db;Database=crm", Crypto.Action.Encrypt, "main<CONNECTION_KEY_SUFFIX>");
            string name = TestSettings.Write(
                "<application name='42'/><appSettings><!-- shared --><add key='a' value='global'/><add key='b' value='global'/></appSettings>" +
                "<machine><add name='default' settings='main'/></machine>" +
                "<settings id='main'><appSettings><!-- this machine --><add key='b' value='machine'/><add key='c' value='machine'/></appSettings>" +
                "<Garvanex.Logging Mode='ExceptionOnly'><exception><sinks>" +
                "<sink name='Garvanex.Logging.Sinks.TextFile'><formatter>Garvanex.Logging.Entries.FormatText, Garvanex</formatter><filePath>/tmp/x.log</filePath><maxSize>2</maxSize></sink>" +
                "<sink name='Garvanex.Logging.Sinks.Smtp'><formatter>Garvanex.Logging.Entries.FormatXml, Garvanex</formatter><smtpServer>127.0.0.1</smtpServer><smtpPort>2525</smtpPort><smtpUsername/><smtpPassword/><addressFrom>a@b.c</addressFrom><addressTo><email>x@y.z</email></addressTo></sink>" +
                "</sinks></exception><trace><sinks>" +
                "<sink name='Garvanex.Logging.Sinks.EventLog'><formatter>Garvanex.Logging.Entries.FormatTextSensitive, Garvanex</formatter><logName>Application</logName><machineId>.</machineId></sink>" +
                "</sinks></trace></Garvanex.Logging>" +
                "<Garvanex.DataAcccess><add name='crm' connectionString='" + secret + "' providerName='System.Data.SqlClient' timeout='30'/>" +
                "<add name='remote' connectionString='" + secret + "' providerName='Http' timeout='5'/></Garvanex.DataAcccess></settings>",
                "Configuration");

            TestSettings settings = new TestSettings(name);

            // The application name attribute, 42, is read as the numeric ApplicationId.
            Assert.Equal(42, settings.ApplicationId);
            Assert.Equal("global", settings.Settings["a"]);
            // The global appSettings are read and the chosen machine block overrides them, so b
            // takes the machine value while a stays global and c comes only from the block.
            Assert.Equal("machine", settings.Settings["b"]);
            Assert.Equal("machine", settings.Settings["c"]);
            Assert.Equal(Garvanex.Logging.Mode.ExceptionOnly, settings.LoggingMode);
            // Sinks are built from their element names in document order, with each sink's child
            // elements as its configuration; maxSize 2 becomes decimal 2.
            Assert.Equal(2m, ((Garvanex.Logging.Sinks.TextFile)settings.ExceptionSinks[0]).Config.MaxSize);
            Assert.Equal("x@y.z", ((Garvanex.Logging.Sinks.Smtp)settings.ExceptionSinks[1]).Config.AddressTo[0]);
            Assert.Equal("Application", ((Garvanex.Logging.Sinks.EventLog)settings.TraceSinks[0]).Config.LogName);
            Assert.Equal("Server=db;Database=crm", settings.DbConn["crm"].ConnectionString);
            Assert.Equal(30, settings.DbConn["crm"].TimeOut);
            // The SQL connection gets no token. The Http one gets its token from
            // GenerateRemoteDataAccessToken, here the name remote joined to the decrypted
            // connection string.
            Assert.Equal("", settings.DbConn["crm"].Token);
            Assert.Equal("remote@Server=db;Database=crm", settings.DbConn["remote"].Token);
        }

        [Fact]
        public void MachineBlockIsChosenByExactNameThenPatternThenDefault()
        {
            // The machine name is lowered before it is written into the config.
            string machine = Environment.MachineName.ToLower();
            string blocks = TestSettings.Block("exact") + TestSettings.Block("pattern") + TestSettings.Block("fallback");

            // In the first file the exact machine name is chosen over the ^zz pattern and default.
            // In the second, the pattern . matches any name and beats default. In the third only
            // ^zz and default are listed, and default is used.
            string exact = TestSettings.Write("<machine><add name='^zz' settings='pattern'/><add name='" + machine + "' settings='exact'/><add name='default' settings='fallback'/></machine>" + blocks);
            string pattern = TestSettings.Write("<machine><add name='^zz' settings='exact'/><add name='.' settings='pattern'/><add name='default' settings='fallback'/></machine>" + blocks);
            string fallback = TestSettings.Write("<machine><add name='^zz' settings='exact'/><add name='default' settings='fallback'/></machine>" + blocks);

            Assert.Equal("exact", new TestSettings(exact).Settings["block"]);
            Assert.Equal("pattern", new TestSettings(pattern).Settings["block"]);
            Assert.Equal("fallback", new TestSettings(fallback).Settings["block"]);
        }

        [Fact]
        public void MissingConfigFileThrows()
        {
            // No file of that name is written, so construction fails with FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => new TestSettings("Garvanex.missing.config"));
        }

        [Fact]
        public void SaveWritesChangedAndNewSettingsIntoTheBlock()
        {
            TestSettings settings = new TestSettings(TestSettings.Write("<machine><add name='default' settings='s'/></machine>" + TestSettings.Block("s")));
            // One existing key is changed and one new key is added before Save.
            settings.Settings["block"] = "changed";
            settings.Settings.Add("added", "new");

            // Under the test runner there is no entry assembly, so the file itself can not be
            // written and Save says so; the settings block is updated first.
            Assert.Throws<NullReferenceException>(() => settings.Save());

            // The changed key is rewritten in place in block s, and the new key gets its own add
            // element in the same appSettings.
            Assert.Equal("changed", settings.Xml.SelectSingleNode("/configuration/settings[@id='s']/appSettings/add[@key='block']/@value").Value);
            Assert.Equal("new", settings.Xml.SelectSingleNode("/configuration/settings[@id='s']/appSettings/add[@key='added']/@value").Value);
        }
    }
}
