using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace Garvanex.Crm
{
    /// <summary>
    /// Lists and deletes entities and their attributes.
    /// </summary>
    public class XrmEntityManager
    {
        /// <summary>
        /// Gets the metadata of every entity.
        /// </summary>
        public static EntityMetadata[] GetAllEntities(IOrganizationService service)
        {
            RetrieveAllEntitiesRequest request = new RetrieveAllEntitiesRequest
            {
                EntityFilters = EntityFilters.Entity,
                RetrieveAsIfPublished = true
            };
            return ((RetrieveAllEntitiesResponse)service.Execute(request)).EntityMetadata;
        }

        /// <summary>
        /// Deletes the entity; its logical name is the schema name in lower case.
        /// </summary>
        public static void DeleteEntity(IOrganizationService service, string schemaName)
        {
            service.Execute(new DeleteEntityRequest { LogicalName = schemaName.ToLower() });
        }

        /// <summary>
        /// Gets the metadata of every attribute of the entity.
        /// </summary>
        public static AttributeMetadata[] GetAllAttributes(IOrganizationService service, string entity)
        {
            return XrmProvider.GetMetadata(service, entity).Attributes;
        }

        /// <summary>
        /// Deletes the attribute of the entity; its logical name is the schema name in lower case.
        /// </summary>
        public static void DeleteAttribute(IOrganizationService service, string entity, string schemaName)
        {
            service.Execute(new DeleteAttributeRequest { EntityLogicalName = entity, LogicalName = schemaName.ToLower() });
        }
    }
}
