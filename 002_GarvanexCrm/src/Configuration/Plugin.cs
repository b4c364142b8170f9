using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Data.SqlClient;
using Microsoft.Crm.Sdk.Messages;
using System.Xml;
using System.Xml.XPath;

namespace Garvanex.Crm.Configuration
{
    public class Plugin
    {
        private XmlDocument _configuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="Garvanex.Crm.Configuration.Plugin"/> class.
        /// </summary>
        /// <param name="configurationData">The configuration data.</param>
        public Plugin(string configurationData)
        {
            // Null or empty data leaves Configuration null, and GetSetting then returns empty
            // strings. Malformed XML throws XmlException here.
            if (!string.IsNullOrEmpty(configurationData))
            {
                _configuration = new XmlDocument();
                _configuration.LoadXml(configurationData);
            }
        }

        /// <summary>
        /// Gets the configuration.
        /// </summary>
        /// <value>The configuration.</value>
        public XmlDocument Configuration
        {
            get { return _configuration; }
        }

        /// <summary>
        /// Gets the setting.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public string GetSetting(string key)
        {
            if (this.Configuration == null) return string.Empty;
            // The key is inserted into the XPath unescaped, so a key containing an apostrophe
            // breaks the expression.
            var setting = this.Configuration.SelectSingleNode(string.Format("settings/setting[@name='{0}']", key));
            if (setting != null)
            {
                // A setting that has no value child throws NullReferenceException. A missing
                // setting returns an empty string.
                return setting.SelectSingleNode("value").InnerText;
            }
            return string.Empty;
        }

    }
}
