/*
 * Loads the application's settings from an XML file located near the host's own config file. It
 * fills the properties with environment facts, general and per-machine app settings, logging sinks
 * and database connections. A subclass calls LoadConfiguration, which gathers the environment
 * data, finds and loads the file, then runs RetrieveSettings. The virtual Get and Create methods
 * are the points a subclass can change. GetMachineSettingsNode picks the settings block for this
 * machine and records its id in SettingsId. RetrieveSettings uses that id to decrypt connection
 * strings, and SerializeSettings uses it to find where Save writes the settings back.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Garvanex.Common;
using Garvanex.Cryptography;
using Garvanex.Logging;
using Garvanex.Logging.Sinks;

namespace Garvanex.Configuration
{
    public abstract class AppSettings
    {
        #region member vars

        /// <summary>
        /// Loaded by LoadConfiguration and read by RetrieveSettings and SerializeSettings; it is
        /// null until LoadConfiguration has run.
        /// </summary>
        protected XmlDocument ConfigXml;
        /// <summary>
        /// Id of the chosen machine settings block, set in GetMachineSettingsNode. It also forms
        /// part of the connection-string decryption key.
        /// </summary>
        protected string SettingsId;

        protected FilePath ConfigFile;

        /// <summary>
        /// Starts at Constant.NotSet and changes only when the application name is a positive
        /// number.
        /// </summary>
        protected int _ApplicationId = Constant.NotSet;
        protected string _ApplicationName;
        protected string _BaseApplicationName;
        protected string _AssemblyName;
        protected string _Build;
        protected Mode _loggingMode;
        protected SinkCollection _TraceSinks;
        protected SinkCollection _ExceptionSinks;
        protected string _MachineId;
        protected string _OsVersion;
        protected string _DotNetVersion;
        protected DatabaseConnectionCollection _DbConn;
        /// <summary>
        /// Initialised here, but RetrieveSettings replaces it with a fresh collection on every
        /// load.
        /// </summary>
        protected SettingCollection _Settings = new SettingCollection();

        protected static Mutex Mutex = new Mutex();
        #endregion

        /// <summary>
        /// Only subclasses construct settings, and nothing is read until LoadConfiguration is
        /// called.
        /// </summary>
        protected AppSettings()
        {
        }

        #region Properties

        public int ApplicationId
        {
            get { return _ApplicationId; }
            set { _ApplicationId = value; }
        }

        public string ApplicationName
        {
            get { return _ApplicationName; }
            set { _ApplicationName = value; }
        }

        public string BaseApplicationName
        {
            get { return _BaseApplicationName; }
            set { _BaseApplicationName = value; }
        }

        public string AssemblyName
        {
            get { return _AssemblyName; }
            set { _AssemblyName = value; }
        }

        public string Build
        {
            get { return _Build; }
            set { _Build = value; }
        }

        public Mode LoggingMode
        {
            get { return _loggingMode; }
            set { _loggingMode = value; }
        }

        public SinkCollection TraceSinks
        {
            get { return _TraceSinks; }
            set { _TraceSinks = value; }
        }

        public SinkCollection ExceptionSinks
        {
            get { return _ExceptionSinks; }
            set { _ExceptionSinks = value; }
        }

        public string MachineId
        {
            get { return _MachineId; }
            set { _MachineId = value; }
        }

        public string OsVersion
        {
            get { return _OsVersion; }
            set { _OsVersion = value; }
        }

        public string DotNetVersion
        {
            get { return _DotNetVersion; }
            set { _DotNetVersion = value; }
        }

        public DatabaseConnectionCollection DbConn
        {
            get { return _DbConn; }
            set { _DbConn = value; }
        }

        public SettingCollection Settings
        {
            get { return _Settings; }
            set { _Settings = value; }
        }

        public FilePath ConfigurationFile
        {
            // Null until LoadConfiguration has located the file.
            get { return ConfigFile; }

        }
        #endregion


        #region subroutines

        /// <summary>
        /// Environment values are gathered first, then the file is found and parsed, and only then
        /// are settings read from it.
        /// </summary>
        protected virtual void LoadConfiguration()
        {
            #region general
            MachineId = Environment.MachineName;
            OsVersion = Environment.OSVersion.ToString();
            DotNetVersion = Environment.Version.ToString();
            
            // GetEntryAssembly can return null, for instance when the entry point is unmanaged.
            // Build and AssemblyName then stay unset.
            if ( Assembly.GetEntryAssembly() != null )
            {
                Build = Assembly.GetEntryAssembly().GetName().Version.ToString();
                AssemblyName = Assembly.GetEntryAssembly().GetName().Name;
            }

            #endregion

            #region locate config file
            // Default location: when calling app is contained in /bin[/web]
            ConfigFile = GetConfigFile(GetConfigFileName());

            // Load Config File
            ConfigXml = new XmlDocument();
            // Load throws if the file is not well-formed XML, so nothing below runs on a broken
            // file.
            ConfigXml.Load(ConfigFile.Path);
            #endregion

            validateLicense();
            // Must follow the load: RetrieveSettings reads ConfigXml and the MachineId set above.
            RetrieveSettings();
        }

        private void validateLicense()
        {
        }

        protected virtual void RetrieveSettings()
        {
            // The application element is optional, but once present it must carry a name
            // attribute.
            if (ConfigXml.SelectSingleNode("/configuration/application") != null)
            {
                ApplicationName = ConfigXml.SelectSingleNode("/configuration/application").Attributes["name"].Value;
                BaseApplicationName = ConfigXml.SelectSingleNode("/configuration/application").Attributes["name"].Value;

                // A name such as "42" also sets ApplicationId to 42. A name that converts to zero
                // or less leaves it at NotSet.
                if (ConfigXml.SelectSingleNode("/configuration/application").Attributes["name"].Value.IsNumeric() && Convert.ToInt32(ConfigXml.SelectSingleNode("/configuration/application").Attributes["name"].Value) > 0)
                {
                    ApplicationId = Convert.ToInt32(ConfigXml.SelectSingleNode("/configuration/application").Attributes["name"].Value);
                }
            }

            #region machine settings
            // A fresh collection on every call, so a reload does not keep keys from an earlier
            // file.
            Settings = new SettingCollection();

            if (ConfigXml.SelectSingleNode("/configuration/appSettings") != null)
            {
                XmlNode node = ConfigXml.SelectSingleNode("/configuration/appSettings");

                if( node.ChildNodes != null )
                {
                    foreach (XmlNode xnSetting in node.SelectNodes("*"))
                    {
                        // Every child element must carry key and value attributes; an element
                        // without them throws here. Comments are passed over.
                        Settings.Add(xnSetting.Attributes["key"].Value, xnSetting.Attributes["value"].Value);
                    }
                }
            }
            #endregion

            // The selected settings block must exist. A null result here makes the reads below
            // fail with a NullReferenceException.
            XmlNode xnSettings = GetMachineSettingsNode(ConfigXml, MachineId);

            #region app settings
            // app settings can (and should) be overridden in the machine settings so read & process over
            if (xnSettings.SelectSingleNode("appSettings") != null)
            {
                foreach (XmlNode xnSetting in xnSettings.SelectSingleNode("appSettings").SelectNodes("*"))
                {
                    // A key that reads back as null is added and any other key is overwritten, so
                    // machine values replace the general ones.
                    if (Settings[xnSetting.Attributes["key"].Value] == null)
                    {
                        Settings.Add(xnSetting.Attributes["key"].Value, xnSetting.Attributes["value"].Value);
                    }
                    else
                    {
                        Settings[xnSetting.Attributes["key"].Value] = xnSetting.Attributes["value"].Value;
                    }
                }
            }
            #endregion

            #region logging
            // The Garvanex.Logging element and its Mode attribute are required; the value must
            // name a Mode member exactly, e.g. "Verbose".
            LoggingMode = (Mode)Enum.Parse(typeof(Mode), xnSettings.SelectSingleNode("Garvanex.Logging").Attributes["Mode"].Value);

            // Both collections are rebuilt on each load. Exception sinks are created before trace
            // sinks, each in document order.
            TraceSinks = new SinkCollection();
            ExceptionSinks = new SinkCollection();

            foreach (XmlNode node in xnSettings.SelectNodes("Garvanex.Logging/exception/sinks/sink"))
            {
                Sink sink = CreateLoggingSink(node);
                ExceptionSinks.Add(sink);
            }

            foreach (XmlNode node in xnSettings.SelectNodes("Garvanex.Logging/trace/sinks/sink"))
            {
                Sink sink = CreateLoggingSink(node);
                TraceSinks.Add(sink);
            }
            #endregion

            #region database connections
            DbConn = new DatabaseConnectionCollection();

            // The XPath uses the element name exactly as spelled here, so the file's element must
            // be spelled the same way.
            foreach (XmlNode node in xnSettings.SelectNodes("Garvanex.DataAcccess/add"))
            {
                string conn = node.Attributes["connectionString"].Value;

                Crypto crypto = new Crypto();
                // Connection strings are stored encrypted. The key includes SettingsId, so the
                // same stored text is read with a different key under each settings block.
                conn = crypto.Rijndael(conn, Crypto.Action.Decrypt, SettingsId + "<CONNECTION_KEY_SUFFIX>");

                ConnectionStringSettings css
                    = new ConnectionStringSettings(node.Attributes["name"].Value, conn, node.Attributes["providerName"].Value);

                // For Http providers the connection string is passed on as a service URL to build
                // a remote access token. Other providers keep the plain settings. Both kinds need
                // an integer timeout attribute.
                if (css.ProviderName == "Http")
                {
                    DbConn.Add(
                        new DatabaseConnection(css.Name, GenerateRemoteDataAccessToken(css.ConnectionString, css.Name), css, Convert.ToInt32(node.Attributes["timeout"].Value))
                        );
                }
                else
                {
                    DbConn.Add(
                        new DatabaseConnection(css.Name, css, Convert.ToInt32(node.Attributes["timeout"].Value))
                        );
                }
            }
            #endregion
        }

        /// <summary>
        /// A non-empty "Garvanex.Configuration" key in the host's app or web config overrides the
        /// default file name.
        /// </summary>
        protected virtual string GetConfigFileName()
        {
            string configFile = "";

            // Overload: Look for configuration file from /bin/[Web.Config] <appSettings><add key="" value==""> setting
            if (ConfigurationManager.AppSettings["Garvanex.Configuration"] != null && ConfigurationManager.AppSettings["Garvanex.Configuration"].Length > 0)
                configFile = ConfigurationManager.AppSettings["Garvanex.Configuration"];
            else
                configFile = "Garvanex.config";

            return configFile;

        }

        protected virtual FilePath GetConfigFile(string fileName)
        {
            // The search starts in the folder of the host's own .config file. For a host config in
            // C:\app\bin\Debug it tries C:\app\bin\Debug\Garvanex.config, then the Configuration
            // subfolder, then C:\app\Garvanex.config, then C:\app\configuration\Garvanex.config.
            FilePath config = new FilePath(Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile) + "\\" + fileName);

            // look for it in a folder 'configuration'
            if (!File.Exists(config.Path))
            {
                // config.Directory is the folder of the path just tried, with its trailing
                // backslash.
                config.Path = config.Directory + "Configuration\\" + fileName;

                if (!File.Exists(config.Path))
                {
                    // up traversal à la 'helm'
                    config.Path = Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile) + "\\..\\..\\" + fileName;

                    if (!File.Exists(config.Path))
                    {
                        // up traversal + 'configuration'
                        config.Path = Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile) + "\\..\\..\\configuration\\" + fileName;

                        // The message names only the last path tried.
                        if (!File.Exists(config.Path))
                            throw new FileNotFoundException("Unable to locate configuration file - " + config.Path);
                    }
                }
            }

            return config;
        }

        protected virtual XmlNode GetMachineSettingsNode(XmlDocument configXml, string machineId)
        {
            // The name is lowercased first, so both the exact names and the regex patterns in the
            // file must be written in lower case to match.
            machineId = machineId.ToLower();

            // An exact name match is tried before any pattern.
            if (configXml.SelectSingleNode("/configuration/machine/add[@name='" + machineId + "']") != null)
            {
                SettingsId = configXml.SelectSingleNode("/configuration/machine/add[@name='" + machineId + "']").Attributes["settings"].Value;
            }
            else
            {
                string pattern = "";
                foreach (XmlNode xnMachine in configXml.SelectNodes("/configuration/machine/add"))
                {
                    pattern = xnMachine.Attributes["name"].Value;
                    // Each name is also tried as an unanchored regular expression, and the first
                    // match in document order wins. For example, "web" matches "myweb02".
                    if (Regex.Matches(machineId, pattern).Count > 0)
                    {
                        SettingsId = xnMachine.Attributes["settings"].Value;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(SettingsId))
                {
                    // Falls back to the entry named "default", which must exist when nothing else
                    // matched.
                    SettingsId = configXml.SelectSingleNode("/configuration/machine/add[@name='default']").Attributes["settings"].Value;
                }
            }

            // Returns null when no settings element carries that id.
            return configXml.SelectSingleNode("/configuration/settings[@id='" + SettingsId + "']");
        }

        /// <summary>
        /// Each sink element needs a formatter element holding a type name Type.GetType can
        /// resolve. That means an assembly-qualified name unless the type is in this assembly or
        /// mscorlib. The type also needs a public parameterless constructor.
        /// </summary>
        protected virtual Sink CreateLoggingSink(XmlNode node)
        {
            Sink sink = null;


            Garvanex.Logging.Entries.Formatter formatter = null;
            Type formatterType = null;


            // formatters
            formatterType = Type.GetType(node.SelectSingleNode("formatter").InnerText);

            if (formatterType == null)
                throw new Exception("Unknown sink of type - " + node.SelectSingleNode("formatter").InnerText);

            formatter = (Garvanex.Logging.Entries.Formatter)Activator.CreateInstance(formatterType);


            // sinks
            if (node.Attributes["name"].Value == "Garvanex.Logging.Sinks.TextFile")
            {

                Garvanex.Logging.Sinks.Configuration.TextFile cfg
                    = new Garvanex.Logging.Sinks.Configuration.TextFile(
                        formatter
                        , node.SelectSingleNode("filePath").InnerText
                        );

                // optional settings
                if (node.SelectSingleNode("maxSize") != null)
                {
                    // Read with the invariant culture, so "1.5" means the same on every machine.
                    cfg.MaxSize = decimal.Parse(node.SelectSingleNode("maxSize").InnerText, System.Globalization.CultureInfo.InvariantCulture);
                }


                sink = new TextFile(cfg);

            }
            else if (node.Attributes["name"].Value == "Garvanex.Logging.Sinks.Smtp")
            {

                Garvanex.Logging.Sinks.Configuration.Smtp cfg
                    = new Garvanex.Logging.Sinks.Configuration.Smtp(
                        formatter
                        , node.SelectSingleNode("smtpServer").InnerText
                        , Convert.ToInt32(node.SelectSingleNode("smtpPort").InnerText)
                        , node.SelectSingleNode("smtpUsername").InnerText
                        , node.SelectSingleNode("smtpPassword").InnerText
                        , node.SelectSingleNode("addressFrom").InnerText
                        );

                // Recipients come from the addressTo/email elements, and an empty list is accepted
                // here.
                foreach (XmlNode email in node.SelectNodes("addressTo/email"))
                {
                    cfg.AddressTo.Add(email.InnerText);
                }


                sink = new Garvanex.Logging.Sinks.Smtp(cfg);

            }
            else if (node.Attributes["name"].Value == "Garvanex.Logging.Sinks.EventLog")
            {

                Garvanex.Logging.Sinks.Configuration.EventLog cfg
                    = new Garvanex.Logging.Sinks.Configuration.EventLog(
                        formatter
                        , node.SelectSingleNode("logName").InnerText
                        , node.SelectSingleNode("machineId").InnerText
                        );


                sink = new Garvanex.Logging.Sinks.EventLog(cfg);

            }

            return sink;
        }

        protected virtual string GenerateRemoteDataAccessToken(string wsUrl, string db)
        {
            string token = "";

            return token;
        }

        /// <summary>
        /// Writes under the user's AppData folder, not back to the file that was loaded. A failure
        /// (no appSettings element in the block, no entry assembly, no access) is thrown to the
        /// caller.
        /// </summary>
        public virtual void Save()
        {

            // The current Settings are first written into the chosen block of ConfigXml, so the
            // saved file includes them.
            SerializeSettings();

            // Save revised file
            if (!Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Assembly.GetEntryAssembly().GetName().Name))
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Assembly.GetEntryAssembly().GetName().Name);

            // For an entry assembly named Host the file is %AppData%\Host\Garvanex.config.xml,
            // holding the whole document.
            ConfigXml.Save(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Assembly.GetEntryAssembly().GetName().Name + "\\Garvanex.config.xml");

        }

        /// <summary>
        /// Only the in-memory document is changed. Keys removed from Settings keep their add
        /// elements.
        /// </summary>
        protected void SerializeSettings()
        {
            // get the appSettings for this setting's id
            // add any non existent keys
            // replace any existent keys with current setting values

            XmlNode settingsNode = ConfigXml.SelectSingleNode("/configuration/settings[@id='" + SettingsId + "']/appSettings");
            // Walks by index: Field(i) supplies the key and _Settings[i] the value at the same
            // position.
            for (int i = 0; i <= _Settings.Count - 1; i++)
            {
                // A key with no add element gets a new one appended; an existing element only has
                // its value replaced.
                if (settingsNode.SelectSingleNode("add[@key='" + _Settings.Field(i) + "']") == null)
                {
                    XmlElement addElement = ConfigXml.CreateElement("add");
                    addElement.SetAttribute("key", _Settings.Field(i));
                    addElement.SetAttribute("value", _Settings[i]);

                    settingsNode.AppendChild(addElement);
                }
                else
                {
                    settingsNode.SelectSingleNode("add[@key='" + _Settings.Field(i) + "']").Attributes["value"].Value = _Settings[i];
                }
            }

        }
        #endregion
    }
}
