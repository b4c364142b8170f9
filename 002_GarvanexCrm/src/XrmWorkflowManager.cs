using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

namespace Garvanex.Crm
{
    public class XrmWorkflowManager
    {
        /// <summary>
        /// Assigns all workflows to a user.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <param name="user">The user the workflows are to be assigned to.</param>
        public static void AssignAllWorkflows(IOrganizationService service, EntityReference user)
        {
            // The parameter name reported is "User", which differs from the actual name "user".
            if (user == null) throw new ArgumentNullException("User");

            // Every workflow record returned is reassigned, including system ones. A failure
            // partway through leaves the earlier ones already assigned.
            EntityCollection ec = XrmProvider.RetrieveMultipleEntity(service, "workflow", new string[] { "workflowid" }, null, null, null);
            foreach (Entity e in ec.Entities)
            {
                Microsoft.Crm.Sdk.Messages.AssignRequest assignRequest = new Microsoft.Crm.Sdk.Messages.AssignRequest();
                assignRequest.Target = new EntityReference("workflow", e.Id);
                assignRequest.Assignee = user;
                service.Execute(assignRequest);
            }
        }
    }
}
