using System;
using Garvanex.Cryptography;
using System.Xml;
using Garvanex.Logging;
using Garvanex.Logging.Entries;
using System.ServiceModel.Description;
using System.Net;

namespace Garvanex.Crm.Configuration
{
    /// <summary>
    /// Crm application setting class.
    /// </summary>
    public class AppSettings : Garvanex.Configuration.AppSettings
    {
        #region -- Attributes ----------------------------------------------------------------------
        /// <summary>
        /// Application settings for this machine and assembly.
        /// </summary>
        private static AppSettings instance;

        /// <summary>
        /// Stores the log instance.
        /// </summary>
        private Writer _log = null;

        /// <summary>
        /// Stores the trace and exception context.
        /// </summary>
        private Context _context = null;

        /// <summary>
        /// Stores the crm configuration settings.
        /// </summary>
        private CrmConfig _crm = null;
        #endregion
        #region -- Properties ----------------------------------------------------------------------
        /// <summary>
        /// Gets the log.
        /// </summary>
        /// <value>The log.</value>
        public Writer Log
        {
            get { return _log; }
        }

        /// <summary>
        /// Gets the context, which is information about the application, environment and user.
        /// </summary>
        /// <value>The context.</value>
        public Context Context
        {
            get { return _context; }
        }

        /// <summary>
        /// Gets the crm.
        /// </summary>
        /// <value>The crm.</value>
        public CrmConfig Crm
        {
            get { return _crm; }
        }
        #endregion
        #region -- Methods -------------------------------------------------------------------------
        /// <summary>
        /// Gets the instance of the settings.
        /// </summary>
        public static AppSettings GetInstance()
        {
            // First check to see whether there is an instance.
            if (instance == null)
            {
                // Double-checked creation: the null test is repeated inside the mutex, so only one
                // caller constructs the instance.
                Garvanex.Configuration.AppSettings.Mutex.WaitOne();

                Exception e = null;
                try
                {
                    // The instance is assigned only once it is loaded, so another thread never
                    // reads null Log, Context or Crm.
                    if (instance == null)
                    {
                        AppSettings settings = new AppSettings();
                        settings.LoadConfiguration();
                        instance = settings;
                    }
                }
                catch (Exception ex)
                {
                    // On failure the instance is cleared so the next call retries. The exception
                    // is rethrown only after the mutex is released, so the mutex is not left held.
                    instance = null;
                    e = ex;
                }

                Garvanex.Configuration.AppSettings.Mutex.ReleaseMutex();

                if (e != null)
                    throw e;
            }
            return instance;
        }

        /// <summary>
        /// Loads the configuration.
        /// </summary>
        protected override void LoadConfiguration()
        {
            // Make sure the base configuration is loaded in.
            base.LoadConfiguration();

            // The writer is built from sinks that base.LoadConfiguration has already read, so this
            // must run after the base call.
            _log = new Writer(_ExceptionSinks, _TraceSinks);

            ApplicationContext ac = new ApplicationContext(ApplicationName, MachineId, OsVersion, DotNetVersion, Build);
            UserContext uc = new UserContext();
            // Each process gets a new session Guid, shared by every entry logged through this
            // instance.
            _context = new Context(Guid.NewGuid(), ApplicationName, ac, uc);
        }

        /// <summary>
        /// Takes in the XML document and maps its contents to variables.
        /// </summary>
        protected override void RetrieveSettings()
        {
            // Base settings are read first because the CRM settings depend on ConfigXml and
            // MachineId.
            base.RetrieveSettings();

            // Get specific settings for Crm...
            getCrmConfiguration();
        }

        /// <summary>
        /// Gets the crm configuration.
        /// </summary>
        private void getCrmConfiguration()
        {
            // Returns without setting _crm when the machine has no Garvanex.Crm/webServices node.
            // In that case the Crm property stays null.
            XmlNode machine = GetMachineSettingsNode(ConfigXml, MachineId);
            XmlNode crm = machine.SelectSingleNode("Garvanex.Crm/webServices");
            if (crm == null) return;

            _crm = new CrmConfig();
            // Every child node shown here is required. A missing one throws
            // NullReferenceException, and a malformed URI throws UriFormatException.
            _crm.DiscoveryServiceUri = new Uri(crm.SelectSingleNode("discoveryServiceUri").InnerText);
            _crm.MetaServiceUri = new Uri(crm.SelectSingleNode("metaServiceUri").InnerText);
            _crm.OrganisationServiceUri = new Uri(crm.SelectSingleNode("organisationServiceUri").InnerText);
            _crm.HomeRealmUri = new Uri(crm.SelectSingleNode("homeRealmUri").InnerText);
            _crm.DefaultOrganizationName = crm.SelectSingleNode("defaultOrganisation").InnerText;
            // The timeout is given in whole seconds, for example "120" becomes 00:02:00.
            _crm.WebServiceTimeout = new TimeSpan(0, 0, int.Parse(crm.SelectSingleNode("timeout").InnerText));

            // Build the client credentials.
            _crm.Credentials = new ClientCredentials();
            _crm.Credentials.UserName.UserName = crm.SelectSingleNode("domain").InnerText + @"\" + crm.SelectSingleNode("username").InnerText;

            Crypto crypt = new Crypto();
            // An empty password element leaves the password null. The network credential below is
            // then created with a null password.
            if (crm.SelectSingleNode("password").InnerText.Length > 0)
                _crm.Credentials.UserName.Password = crypt.Rijndael(crm.SelectSingleNode("password").InnerText, Crypto.Action.Decrypt, SettingsId + @"_KEY_SUFFIX_PLACEHOLDER");

            // And the network credentials.
            _crm.NetworkCredentials = new NetworkCredential(
                crm.SelectSingleNode("username").InnerText,
                _crm.Credentials.UserName.Password,
                crm.SelectSingleNode("domain").InnerText);
        }
        #endregion
    }

}
