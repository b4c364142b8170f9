/*
 * Wraps solution calls on an IOrganizationService: reading and raising a solution's version,
 * exporting a solution to bytes, building an export file name, importing a solution file and
 * publishing all customisations. Every method is static and keeps no state, so each call goes
 * straight to the service it is given. IncrementSolutionVersion and GetSolutionFileName find the
 * solution by unique name through GetSolution, which reads only the uniquename and version columns
 * and throws an ArgumentException when nothing matches.
 */
using System;
using System.Collections.Generic;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Garvanex.Crm
{
    /// <summary>
    /// Versions, exports, imports and publishes solutions.
    /// </summary>
    public class XrmSolutionManager
    {
        /// <summary>
        /// Adds one to the last part of the solution's version, saves it and returns it, for
        /// example 1.0.0.3 becomes 1.0.0.4.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="solutionName">The unique name of the solution.</param>
        public static string IncrementSolutionVersion(IOrganizationService service, string solutionName)
        {
            Entity solution = GetSolution(service, solutionName);
            string[] parts = ((string)solution["version"]).Split('.');
            // int.Parse throws a FormatException if the last part is not a number; "3" becomes
            // "4", and a version without dots such as "7" becomes "8".
            parts[parts.Length - 1] = (int.Parse(parts[parts.Length - 1]) + 1).ToString();

            // A fresh entity with only the id and the new version, so the update carries only the
            // version attribute and not the uniquename read by the lookup.
            Entity update = new Entity("solution") { Id = solution.Id };
            update["version"] = string.Join(".", parts);
            XrmProvider.UpdateEntity(service, update);
            // Returns the string built here, not a value read back from the service.
            return (string)update["version"];
        }

        /// <summary>
        /// Exports the solution and returns the solution file.
        /// </summary>
        public static byte[] ExportSolution(IOrganizationService service, string solutionName, bool managed, bool exportAutoNumberSettings, bool exportCalendarSettings, bool exportCustomizationSettings, bool exportEmailTrackingSettings, bool exportGeneralSettings, bool exportIsvConfig, bool exportMarketingSettings, bool exportOutlookSynchronizationSettings, bool exportRelationshipRoles)
        {
            ExportSolutionRequest request = new ExportSolutionRequest
            {
                SolutionName = solutionName,
                Managed = managed,
                ExportAutoNumberingSettings = exportAutoNumberSettings,
                ExportCalendarSettings = exportCalendarSettings,
                ExportCustomizationSettings = exportCustomizationSettings,
                ExportEmailTrackingSettings = exportEmailTrackingSettings,
                ExportGeneralSettings = exportGeneralSettings,
                ExportIsvConfig = exportIsvConfig,
                ExportMarketingSettings = exportMarketingSettings,
                ExportOutlookSynchronizationSettings = exportOutlookSynchronizationSettings,
                ExportRelationshipRoles = exportRelationshipRoles
            };
            return ((ExportSolutionResponse)service.Execute(request)).ExportSolutionFile;
        }

        /// <summary>
        /// The file name of an export: the unique name and the current version, for example
        /// Name_1_0_0_4.zip.
        /// </summary>
        public static string GetSolutionFileName(IOrganizationService service, string solutionName)
        {
            Entity solution = GetSolution(service, solutionName);
            return string.Format("{0}_{1}.zip", solution["uniquename"], ((string)solution["version"]).Replace('.', '_'));
        }

        /// <summary>
        /// Imports a solution file.
        /// </summary>
        public static void ImportSolution(IOrganizationService service, byte[] file, bool overwriteUnmanagedCustomizations, bool activateWorkflows)
        {
            // The activateWorkflows argument is passed as PublishWorkflows.
            ImportSolutionRequest request = new ImportSolutionRequest
            {
                CustomizationFile = file,
                OverwriteUnmanagedCustomizations = overwriteUnmanagedCustomizations,
                PublishWorkflows = activateWorkflows
            };
            service.Execute(request);
        }

        /// <summary>
        /// Publishes all customisations.
        /// </summary>
        public static void PublishAllCustomisations(IOrganizationService service)
        {
            service.Execute(new PublishAllXmlRequest());
        }

        private static Entity GetSolution(IOrganizationService service, string solutionName)
        {
            // Matches uniquename Equal solutionName; the list holds a single operator for the
            // single field.
            Entity solution = XrmProvider.RetrieveEntity(service, "solution", new string[] { "uniquename", "version" }, "uniquename", solutionName, new List<ConditionOperator>() { ConditionOperator.Equal });
            // A null result means no solution matched; it is turned into an exception here, so
            // both callers stop before reading the version.
            if (solution == null)
            {
                throw new ArgumentException(string.Format("The solution {0} can not be found.", solutionName));
            }
            return solution;
        }
    }
}
