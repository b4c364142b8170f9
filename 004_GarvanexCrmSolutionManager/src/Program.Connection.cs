using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using System;
using System.Linq;

namespace Garvanex.Crm.SolutionManager
{
    internal partial class Program
    {
        /// <summary>
        /// The organisation service once connected; every operation on the command line uses it.
        /// </summary>
        private static IOrganizationService service;

        /// <summary>
        /// Connects to the organisation service at /Url, with /Domain, /Username and /Password
        /// when a user name is given, or to the one configured in Garvanex.config when there is no
        /// /Url. /Timeout is in seconds. Sets ConnectionUsername to the connecting user's domain
        /// name (DOMAIN\user).
        /// </summary>
        private static IOrganizationService GetOrganisationService()
        {
            if (service != null)
            {
                return service;
            }

            string url = switches.Where(c => c.Item1 == "url").Select(c => c.Item2).FirstOrDefault();
            string domain = switches.Where(c => c.Item1 == "domain").Select(c => c.Item2).FirstOrDefault();
            string username = switches.Where(c => c.Item1 == "username").Select(c => c.Item2).FirstOrDefault();
            string password = switches.Where(c => c.Item1 == "password").Select(c => c.Item2).FirstOrDefault();

            if (string.IsNullOrEmpty(url))
            {
                service = XrmProvider.GetOrganizationService();
                ConnectionUsername = Configuration.AppSettings.GetInstance().Crm.Credentials.UserName.UserName;
            }
            else if (string.IsNullOrEmpty(username))
            {
                service = XrmProvider.GetOrganizationService(new Uri(url));
                ConnectionUsername = Environment.UserDomainName + @"\" + Environment.UserName;
            }
            else
            {
                service = XrmProvider.GetOrganizationService(new Uri(url), domain, username, password);
                ConnectionUsername = domain + @"\" + username;
            }

            if (switches.Any(c => c.Item1 == "timeout"))
            {
                ((OrganizationServiceProxy)service).Timeout = TimeSpan.FromSeconds(int.Parse(switches.First(c => c.Item1 == "timeout").Item2));
            }

            return service;
        }
    }
}
