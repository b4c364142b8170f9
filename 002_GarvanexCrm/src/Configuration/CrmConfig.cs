using System;
using System.Net;
using System.ServiceModel.Description;

namespace Garvanex.Crm.Configuration
{
    /// <summary>
    /// The CRM web services of a machine's settings block and the credentials to call them with.
    /// </summary>
    public class CrmConfig
    {
        #region -- Properties ----------------------------------------------------------------------
        /// <summary>
        /// Gets or sets the discovery service URI.
        /// </summary>
        public Uri DiscoveryServiceUri { get; set; }

        /// <summary>
        /// Gets or sets the 2007 metadata web service URI.
        /// </summary>
        public Uri MetaServiceUri { get; set; }

        /// <summary>
        /// Gets or sets the organisation service URI.
        /// </summary>
        public Uri OrganisationServiceUri { get; set; }

        /// <summary>
        /// Gets or sets the home realm URI.
        /// </summary>
        public Uri HomeRealmUri { get; set; }

        /// <summary>
        /// Gets or sets the default organisation name.
        /// </summary>
        public string DefaultOrganizationName { get; set; }

        /// <summary>
        /// Gets or sets the web service timeout.
        /// </summary>
        public TimeSpan WebServiceTimeout { get; set; }

        /// <summary>
        /// Gets or sets the credentials the organisation service proxy sends.
        /// </summary>
        public ClientCredentials Credentials { get; set; }

        /// <summary>
        /// Gets or sets the credentials of the metadata web service.
        /// </summary>
        public NetworkCredential NetworkCredentials { get; set; }
        #endregion
    }
}
