/*
 * Finds every sdkmessageprocessingstep record whose statuscode equals "2" and sends one SetState
 * request for each, with state 0 and status -1. The requests go out one at a time with no
 * surrounding transaction, so an exception from any Execute stops the loop and leaves the steps
 * handled before it already changed.
 */
using Microsoft.Xrm.Sdk;
using Garvanex.Crm.Configuration;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Garvanex.Crm
{
    /// <summary>
    /// Handles the plugin
    /// </summary>
    public class XrmPluginManager
    {
        /// <summary>
        /// Before running plugin registration, the sdkmessageprocessingstep need to be set to active.
        /// </summary>
        /// <param name="service">The service.</param>
        public static void ActivateSdkMessageProcessingSteps(IOrganizationService service)
        {
            // statecode and statuscode are retrieved, but only statuscode filters the query, and
            // it is compared as the string "2".
            QueryExpression qe = new QueryExpression
            {
                Distinct = false,
                EntityName = "sdkmessageprocessingstep",
                ColumnSet = new ColumnSet(new string[] { "sdkmessageprocessingstepid", "sdkmessageprocessingstepidunique", "statecode", "statuscode" }),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression("statuscode", ConditionOperator.Equal, "2")
                    }, FilterOperator = LogicalOperator.And
                }
            };

            EntityCollection ec = service.RetrieveMultiple(qe);
            // An empty collection sends no requests.
            foreach (var v in ec.Entities)
            {
                Microsoft.Crm.Sdk.Messages.SetStateRequest req = new Microsoft.Crm.Sdk.Messages.SetStateRequest();
                // The moniker reuses the logical name and id of the retrieved record, so no
                // further lookup is needed before the state change.
                req.EntityMoniker = new EntityReference(v.LogicalName, v.Id);
                req.State = new OptionSetValue(0);
                req.Status = new OptionSetValue(-1);
                service.Execute(req);
            }
        }
    }
}
