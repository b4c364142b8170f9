/*
 * Static helpers that connect to a CRM organization service and to the older metadata web service,
 * and run common queries against them. Connection methods build an OrganizationServiceProxy either
 * from the application's configured CrmConfig or from a CrmConfig built from the caller's
 * arguments; the metadata service is set up from the same application settings. Query helpers take
 * an IOrganizationService from the caller, so a connection is obtained first and then passed in.
 * Lookups return an EntityReference whose Id is Guid.Empty when nothing matches, option-set
 * helpers return -1 or an empty string, and entity helpers return null for an empty entity name.
 * The class has no fields, so no state is kept between calls.
 */
using Garvanex.Crm.Configuration;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel.Description;

namespace Garvanex.Crm
{
    public class XrmProvider
    {
        /// <summary>
        /// Uses the CRM section of the AppSettings singleton, so the application configuration must
        /// be loadable before this is called.
        /// </summary>
        public static OrganizationServiceProxy GetOrganizationServiceProxy()
        {
            var Config = Garvanex.Crm.Configuration.AppSettings.GetInstance().Crm;
            return GetOrganizationServiceProxy(Config);
        }

        public static OrganizationServiceProxy GetOrganizationServiceProxy(CrmConfig config)
        {
            // Passes null for the home realm URI and the device credentials, so only the service
            // URI and the client credentials from the config reach the proxy.
            return new OrganizationServiceProxy(
                config.OrganisationServiceUri,
                null,
                config.Credentials,
                null);
        }

        /// <summary>
        /// Returns the configured proxy typed as the interface; the proxy is disposable and the
        /// caller owns it.
        /// </summary>
        public static IOrganizationService GetOrganizationService()
        {
            return GetOrganizationServiceProxy();
        }

        public static IOrganizationService GetOrganizationService(
            Uri organisationServiceUri)
        {
            // Only the URI is set, so the proxy receives whatever Credentials a newly constructed
            // CrmConfig holds.
            var Config = new CrmConfig();
            Config.OrganisationServiceUri = organisationServiceUri;
            return GetOrganizationServiceProxy(Config);
        }

        public static IOrganizationService GetOrganizationService(
            Uri organisationServiceUri,
            string domain,
            string username,
            string password)
        {
            var Config = new CrmConfig();
            Config.OrganisationServiceUri = organisationServiceUri;
            // The same username and password are stored twice: as client credentials, which the
            // proxy is built with, and as domain network credentials, which
            // GetOrganizationServiceProxy does not read.
            Config.Credentials = new ClientCredentials();
            Config.Credentials.UserName.UserName = username;
            Config.Credentials.UserName.Password = password;
            Config.NetworkCredentials = new NetworkCredential(username, password, domain);
            return GetOrganizationServiceProxy(Config);
        }

        public static Garvanex.Crm.WebMetadataService.MetadataService GetMetaService()
        {
            var Config = Garvanex.Crm.Configuration.AppSettings.GetInstance().Crm;
            var Service = new Garvanex.Crm.WebMetadataService.MetadataService();
            // AbsoluteUri turns the configured Uri into the string form the SOAP client's Url
            // property takes.
            Service.Url = Config.MetaServiceUri.AbsoluteUri;
            // Default credentials are turned off so that the configured network credentials are
            // sent instead of the identity of the running process.
            Service.UseDefaultCredentials = false;
            Service.Credentials = Config.NetworkCredentials;
            // Lets later requests from this client reuse an already authenticated connection
            // instead of authenticating each one again.
            Service.UnsafeAuthenticatedConnectionSharing = true;
            // Each request carries this token, which names AD authentication and the configured
            // default organization; that organization is the one the metadata calls run against.
            var crmAuthToken = new Garvanex.Crm.WebMetadataService.CrmAuthenticationToken();
            crmAuthToken.AuthenticationType = Garvanex.Crm.WebMetadataService.AuthenticationType.AD;
            crmAuthToken.OrganizationName = Config.DefaultOrganizationName;
            Service.CrmAuthenticationTokenValue = crmAuthToken;
            return Service;
        }

        public static Microsoft.Xrm.Sdk.Metadata.EntityMetadata GetMetadata(
            IOrganizationService service,
            string entityType)
        {
            // RetrieveAsIfPublished makes the result include customizations that are saved but not
            // yet published; entity, attribute and relationship metadata are requested, but
            // privileges are not.
            var RetrieveDetails = new RetrieveEntityRequest()
            {
                LogicalName = entityType,
                RetrieveAsIfPublished = true,
                EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity
                    | Microsoft.Xrm.Sdk.Metadata.EntityFilters.Attributes
                    | Microsoft.Xrm.Sdk.Metadata.EntityFilters.Relationships
            };

            // The generic Execute response is cast to the concrete response type that matches this
            // request.
            var Response = (RetrieveEntityResponse)service.Execute(RetrieveDetails);
            return Response.EntityMetadata;
        }

        public static EntityReference ExecuteLookup(
            IOrganizationService _service,
            Garvanex.Crm.Configuration.Lookup lookupConfig,
            string lookupValue)
        {
            // Turns each configured filter into a field/value pair and delegates, so the
            // configured filters become extra equality conditions on the lookup.
            return XrmProvider.ExecuteLookup(_service, lookupConfig, lookupValue, lookupConfig.Filters.Select(f => new KeyValuePair<string, string>(f.Field, f.Value)).ToList());
        }

        public static EntityReference ExecuteLookup(
            IOrganizationService _service,
            Garvanex.Crm.Configuration.Lookup lookupConfig,
            string lookupValue,
            List<KeyValuePair<string, string>> filters)
        {
            // Starts as an empty reference whose Id is Guid.Empty, so callers can check Id to tell
            // a miss from a hit; LogicalName stays unset on a miss.
            EntityReference Result = new EntityReference();
            Result.Id = Guid.Empty;

            // Only the matched field and the id field are requested, which is all that is needed
            // to build the result.
            QueryExpression LookupQuery = new QueryExpression
            {
                EntityName = lookupConfig.Entity,
                ColumnSet = new ColumnSet(new string[] { lookupConfig.Field, lookupConfig.IdField }),
                Criteria = new FilterExpression
                {
                    Conditions =
                    {
                        new ConditionExpression
                        {
                            AttributeName = lookupConfig.Field,
                            Operator = ConditionOperator.Equal,
                            Values = 
                            {
                                lookupValue
                            }
                        }
                    }
                }
            };

            // Extra filters go into the same FilterExpression as the main condition, and its
            // default And operator means every pair must match as well as field = lookupValue; a
            // null list adds nothing.
            if (filters != null)
            {
                foreach (var filter in filters)
                {
                    ConditionExpression conditionExpression = new ConditionExpression()
                    {
                        AttributeName = filter.Key,
                        Operator = ConditionOperator.Equal,
                        Values =
                        {
                            filter.Value
                        }
                    };
                    LookupQuery.Criteria.Conditions.Add(conditionExpression);
                }
            }

            // Only the first returned row is used below; because no order is set, the server
            // decides which row comes first when several match.
            var Items = _service.RetrieveMultiple(LookupQuery);

            if (Items != null && Items.Entities != null && Items.Entities.Count > 0)
            {
                // The id field may come back as an EntityReference, which is returned unchanged;
                // otherwise it must hold a Guid and is wrapped with lookupConfig.Entity as the
                // logical name. The check compares the full type name as a string, and the indexer
                // throws if the row has no value for IdField.
                if (Items[0].Attributes[lookupConfig.IdField].GetType().ToString() == "Microsoft.Xrm.Sdk.EntityReference")
                {
                    Result = (EntityReference)Items[0].Attributes[lookupConfig.IdField];
                }
                else
                {
                    Result = new EntityReference(lookupConfig.Entity, (Guid)Items[0].Attributes[lookupConfig.IdField]);
                }
            }

            return Result;
        }

        public static EntityReference ExecuteLookupXml(
            IOrganizationService _service,
            Garvanex.Crm.Configuration.Lookup lookupConfig,
            string lookupFetchXml)
        {
            // A miss again gives an empty reference with Id Guid.Empty.
            EntityReference result = new EntityReference();
            result.Id = Guid.Empty;
            // The fetch XML alone decides the entity, filters and columns, so it must return
            // lookupConfig.IdField for the read below to succeed.
            var fetch = new FetchExpression(lookupFetchXml);
            var items = _service.RetrieveMultiple(fetch);

            if (items != null && items.Entities != null && items.Entities.Count > 0)
            {
                if (items[0].Attributes[lookupConfig.IdField].GetType().ToString() == "Microsoft.Xrm.Sdk.EntityReference")
                {
                    result = (EntityReference)items[0].Attributes[lookupConfig.IdField];
                }
                else
                {
                    // The logical name comes from the returned row instead of lookupConfig.Entity,
                    // so IdField is the only setting read from the config here.
                    result = new EntityReference(items[0].LogicalName, (Guid)items[0].Attributes[lookupConfig.IdField]);
                }
            }

            return result;
        }

        /// <summary>
        /// Makes one metadata web service call per lookup and scans the options in order; the first
        /// option whose user-language label equals itemName, compared in lower case, gives the
        /// value, and -1 means no label matched.
        /// </summary>
        public static int GetPicklistValueByName(
            Garvanex.Crm.WebMetadataService.MetadataService metadataService,
            string entityLogicalName,
            string picklistLogicalName,
            string itemName)
        {
            var Result = -1;

            Garvanex.Crm.WebMetadataService.RetrieveAttributeRequest ReAttRequest = new Garvanex.Crm.WebMetadataService.RetrieveAttributeRequest();
            ReAttRequest.EntityLogicalName = entityLogicalName;
            ReAttRequest.LogicalName = picklistLogicalName;
            Garvanex.Crm.WebMetadataService.RetrieveAttributeResponse ReAttResponse =
                (Garvanex.Crm.WebMetadataService.RetrieveAttributeResponse)metadataService.Execute(ReAttRequest);
            // The cast throws InvalidCastException if the named attribute is not a picklist.
            Garvanex.Crm.WebMetadataService.PicklistAttributeMetadata AttMetadata = (Garvanex.Crm.WebMetadataService.PicklistAttributeMetadata)ReAttResponse.AttributeMetadata;
            foreach (Garvanex.Crm.WebMetadataService.Option Item in AttMetadata.Options)
            {
                // Example: itemName "ACTIVE" matches an option labelled "Active", because both
                // sides are lowered before they are compared.
                if (Item.Label.UserLocLabel.Label.ToLower() == itemName.ToLower())
                {
                    Result = Item.Value.Value;
                    break;
                }
            }
            return Result;
        }

        /// <summary>
        /// Works the same way as GetPicklistValueByName but reads a state attribute, so the
        /// metadata is cast to StateAttributeMetadata and any other attribute type throws.
        /// </summary>
        public static int GetStateValueByName(
            Garvanex.Crm.WebMetadataService.MetadataService metadataService,
            string entityLogicalName,
            string stateLogicalName,
            string itemName)
        {
            var Result = -1;

            Garvanex.Crm.WebMetadataService.RetrieveAttributeRequest ReAttRequest = new Garvanex.Crm.WebMetadataService.RetrieveAttributeRequest();
            ReAttRequest.EntityLogicalName = entityLogicalName;
            ReAttRequest.LogicalName = stateLogicalName;
            Garvanex.Crm.WebMetadataService.RetrieveAttributeResponse ReAttResponse =
                (Garvanex.Crm.WebMetadataService.RetrieveAttributeResponse)metadataService.Execute(ReAttRequest);
            Garvanex.Crm.WebMetadataService.StateAttributeMetadata AttMetadata = (Garvanex.Crm.WebMetadataService.StateAttributeMetadata)ReAttResponse.AttributeMetadata;
            foreach (Garvanex.Crm.WebMetadataService.Option Item in AttMetadata.Options)
            {
                if (Item.Label.UserLocLabel.Label.ToLower() == itemName.ToLower())
                {
                    Result = Item.Value.Value;
                    break;
                }
            }
            return Result;
        }

        /// <summary>
        /// Works the same way as GetPicklistValueByName but reads a status attribute, with the
        /// metadata cast to StatusAttributeMetadata.
        /// </summary>
        public static int GetStatusValueByName(
            Garvanex.Crm.WebMetadataService.MetadataService metadataService,
            string entityLogicalName,
            string statusLogicalName,
            string itemName)
        {
            var Result = -1;

            Garvanex.Crm.WebMetadataService.RetrieveAttributeRequest ReAttRequest = new Garvanex.Crm.WebMetadataService.RetrieveAttributeRequest();
            ReAttRequest.EntityLogicalName = entityLogicalName;
            ReAttRequest.LogicalName = statusLogicalName;
            Garvanex.Crm.WebMetadataService.RetrieveAttributeResponse ReAttResponse =
                (Garvanex.Crm.WebMetadataService.RetrieveAttributeResponse)metadataService.Execute(ReAttRequest);
            Garvanex.Crm.WebMetadataService.StatusAttributeMetadata AttMetadata = (Garvanex.Crm.WebMetadataService.StatusAttributeMetadata)ReAttResponse.AttributeMetadata;
            foreach (Garvanex.Crm.WebMetadataService.Option Item in AttMetadata.Options)
            {
                if (Item.Label.UserLocLabel.Label.ToLower() == itemName.ToLower())
                {
                    Result = Item.Value.Value;
                    break;
                }
            }
            return Result;
        }

        /// <summary>
        /// Reverse of GetPicklistValueByName: the first option whose value equals itemValue gives
        /// its user-language label, and an empty string means no option has that value.
        /// </summary>
        public static string GetPicklistNameByValue(
            Garvanex.Crm.WebMetadataService.MetadataService metadataService,
            string entityLogicalName,
            string picklistLogicalName,
            int itemValue)
        {
            var Result = "";

            Garvanex.Crm.WebMetadataService.RetrieveAttributeRequest ReAttRequest = new Garvanex.Crm.WebMetadataService.RetrieveAttributeRequest();
            ReAttRequest.EntityLogicalName = entityLogicalName;
            ReAttRequest.LogicalName = picklistLogicalName;
            Garvanex.Crm.WebMetadataService.RetrieveAttributeResponse ReAttResponse =
                (Garvanex.Crm.WebMetadataService.RetrieveAttributeResponse)metadataService.Execute(ReAttRequest);
            Garvanex.Crm.WebMetadataService.PicklistAttributeMetadata AttMetadata = (Garvanex.Crm.WebMetadataService.PicklistAttributeMetadata)ReAttResponse.AttributeMetadata;
            foreach (Garvanex.Crm.WebMetadataService.Option Item in AttMetadata.Options)
            {
                if (Item.Value.Value == itemValue)
                {
                    Result = Item.Label.UserLocLabel.Label.ToString();
                    break;
                }
            }
            return Result;
        }

        /// <summary>
        /// fetchXml is a format string: string.Format puts the page number wherever {0} appears, so
        /// the caller must write the page attribute as {0} and double any other literal braces.
        /// Example: page='{0}' becomes page='1', then page='2', and so on while MoreRecords is
        /// true.
        /// </summary>
        public static EntityCollection ExecuteFetchWithoutPageLimit(IOrganizationService _service, string fetchXml)  
        {
            EntityCollection entityCollection = null;
            int page = 1;
            bool isContinue = true;
            while (isContinue)
            {
                var response = _service.RetrieveMultiple(new FetchExpression(string.Format(fetchXml, page)));
                if (page == 1)
                {
                    // The first response becomes the returned collection and later pages add their
                    // entities to it, so the collection's other properties, such as MoreRecords,
                    // keep the values from page 1.
                    entityCollection = response;
                }
                else
                {
                    entityCollection.Entities.AddRange(response.Entities);
                }
                if (response.MoreRecords)
                {
                    isContinue = true;
                    page++;
                }
                else
                {
                    isContinue = false;
                }
            }
            return entityCollection;
        }

        public static IList<Entity> GetAllEntities(IOrganizationService service, string entity, string[] fields)
        {
            if (string.IsNullOrEmpty(entity))
            {
                return null;
            }

            // The empty nested filter adds no condition, so every row of the entity is read, 5000
            // rows per page.
            QueryExpression query = new QueryExpression
            {
                Distinct = false,
                EntityName = entity,
                ColumnSet = new ColumnSet(fields),
                Criteria = { Filters = { new FilterExpression() } },
                PageInfo = new PagingInfo { PageNumber = 1, Count = 5000 }
            };
            // The server returns one page per call, so the pages are read until it reports no
            // more records.
            List<Entity> entities = new List<Entity>();
            EntityCollection page;
            do
            {
                page = service.RetrieveMultiple(query);
                entities.AddRange(page.Entities);
                query.PageInfo.PageNumber++;
                // The paging cookie from the previous page is sent along with the next page number
                // so the server can continue from where it stopped.
                query.PageInfo.PagingCookie = page.PagingCookie;
            }
            while (page.MoreRecords);
            return entities;
        }

        /// <summary>
        /// Returns what a single RetrieveMultiple call returns; no further pages are requested.
        /// </summary>
        public static EntityCollection RetrieveMultipleEntity(IOrganizationService service, string entity, string[] fields, string conditionField, string conditionValue, List<ConditionOperator> conditionOperators)
        {
            if (string.IsNullOrEmpty(entity))
            {
                return null;
            }
            // With no operators given, the field is matched with BeginsWith or EndsWith; e.g.
            // conditionValue "abc" matches "abcd" and "xabc" but not "xabcx".
            if (conditionOperators == null)
            {
                conditionOperators = new List<Microsoft.Xrm.Sdk.Query.ConditionOperator>();
                conditionOperators.Add(ConditionOperator.BeginsWith);
                conditionOperators.Add(ConditionOperator.EndsWith);
            }

            QueryExpression query = new QueryExpression
            {
                Distinct = false,
                EntityName = entity,
                ColumnSet = new ColumnSet(fields)
            };

            // add condition
            if (conditionField != null)
            {
                // The conditions are joined with Or, so a row matches if any one operator holds
                // for conditionField against conditionValue; when conditionField is null no filter
                // is added and every row qualifies.
                FilterExpression filter = new FilterExpression();
                filter.FilterOperator = LogicalOperator.Or;
                foreach (ConditionOperator operatorItem in conditionOperators)
                {
                    filter.Conditions.Add(new ConditionExpression(conditionField, operatorItem, conditionValue));
                }
                query.Criteria.AddFilter(filter);
            }


            return service.RetrieveMultiple(query);
        }

        public static Entity RetrieveEntity(IOrganizationService service, string entity, string[] fields, string conditionField, string conditionValue, List<ConditionOperator> conditionOperators)
        {
            // Returns the first row of RetrieveMultipleEntity's result, or null when the entity
            // name is empty or nothing matched.
            EntityCollection entityCollection = RetrieveMultipleEntity(service, entity, fields, conditionField, conditionValue, conditionOperators);
            if (entityCollection != null && entityCollection.Entities.Count > 0)
            {
                return entityCollection.Entities[0];
            }

            return null;
        }

        public static void UpdateEntity(IOrganizationService service, Entity entity)
        {
            // A null entity is skipped rather than sent to the server.
            if (entity == null)
            {
                return;
            }

            service.Update(entity);
        }
        /// <summary>
        /// Convert query to fetch xml
        /// </summary>
        /// <param name="service"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        public static string ConvertQueryExpressionToFetchXml(IOrganizationService service, QueryExpression query)
        {
            // The server does the conversion through an Execute round trip, so this needs a live
            // service connection.
            var qeRequest = new QueryExpressionToFetchXmlRequest();
            qeRequest.Query = query;
            QueryExpressionToFetchXmlResponse qeResponse =
                (QueryExpressionToFetchXmlResponse)service.Execute(qeRequest);
            return qeResponse.FetchXml;
        }
    }
}
