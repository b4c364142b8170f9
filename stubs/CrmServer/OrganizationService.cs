// Stand-in for the Dynamics CRM 2011 organisation service (the CRM server is a host program that is
// not rebuilt here). It keeps records, entity metadata and solutions in memory and answers the
// requests this project sends, computed from what it holds.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Stubs.Crm
{
    /// <summary>
    /// An in-memory organisation service.
    /// </summary>
    public class OrganizationService : IOrganizationService
    {
        private readonly Dictionary<string, Dictionary<Guid, Entity>> records = new Dictionary<string, Dictionary<Guid, Entity>>();

        /// <summary>
        /// Entity metadata by logical name.
        /// </summary>
        public readonly Dictionary<string, EntityMetadata> Metadata = new Dictionary<string, EntityMetadata>();

        /// <summary>
        /// The names of the requests executed, in order.
        /// </summary>
        public readonly List<string> Executed = new List<string>();

        #region metadata

        /// <summary>
        /// A label in the user's language (1033), as the server returns it.
        /// </summary>
        public static Label Label(string text)
        {
            LocalizedLabel label = new LocalizedLabel(text, 1033);
            return new Label(label, new[] { label });
        }

        public EntityMetadata AddEntity(string logicalName, string label, params AttributeMetadata[] attributes)
        {
            EntityMetadata entity = new EntityMetadata { LogicalName = logicalName, SchemaName = logicalName, DisplayName = Label(label) };
            foreach (AttributeMetadata attribute in attributes)
            {
                typeof(AttributeMetadata).GetProperty("EntityLogicalName").SetValue(attribute, logicalName);
            }
            SetAttributes(entity, attributes);
            Metadata[logicalName] = entity;
            return entity;
        }

        private static void SetAttributes(EntityMetadata entity, AttributeMetadata[] attributes)
        {
            typeof(EntityMetadata).GetProperty("Attributes").SetValue(entity, attributes);
        }

        private EntityMetadata GetEntityMetadata(string logicalName)
        {
            EntityMetadata entity;
            if (!Metadata.TryGetValue(logicalName, out entity))
            {
                throw new InvalidOperationException("Could not find entity " + logicalName);
            }
            return entity;
        }

        #endregion

        #region records

        /// <summary>
        /// Any entity name is accepted, and no attribute is checked against Metadata, unlike the
        /// real server, which rejects an entity or attribute it does not know.
        /// </summary>
        public Guid Create(Entity entity)
        {
            Guid id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
            Entity stored = new Entity(entity.LogicalName, id);
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                stored[attribute.Key] = attribute.Value;
            }
            stored[entity.LogicalName + "id"] = id;
            if (!records.ContainsKey(entity.LogicalName))
            {
                records[entity.LogicalName] = new Dictionary<Guid, Entity>();
            }
            records[entity.LogicalName][id] = stored;
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Copy(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            Entity stored = Find(entity.LogicalName, entity.Id);
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                stored[attribute.Key] = attribute.Value;
            }
        }

        public void Delete(string entityName, Guid id)
        {
            Find(entityName, id);
            records[entityName].Remove(id);
        }

        private Entity Find(string entityName, Guid id)
        {
            Dictionary<Guid, Entity> table;
            Entity entity;
            if (!records.TryGetValue(entityName, out table) || !table.TryGetValue(id, out entity))
            {
                throw new InvalidOperationException(string.Format("{0} with id {1} does not exist", entityName, id));
            }
            return entity;
        }

        private IEnumerable<Entity> All(string entityName)
        {
            Dictionary<Guid, Entity> table;
            return records.TryGetValue(entityName, out table) ? table.Values.ToList() : new List<Entity>();
        }

        private static Entity Copy(Entity entity, ColumnSet columns)
        {
            Entity copy = new Entity(entity.LogicalName, entity.Id);
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                if (columns == null || columns.AllColumns || columns.Columns.Contains(attribute.Key))
                {
                    copy[attribute.Key] = attribute.Value;
                }
            }
            return copy;
        }

        #endregion

        #region queries

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            QueryExpression expression = query as QueryExpression;
            if (expression != null)
            {
                // One page at a time, as the server sends it: 5000 records unless the query asks
                // for fewer.
                List<Entity> matches = All(expression.EntityName).Where(e => Matches(e, expression.Criteria)).ToList();
                // The query's orders and link entities are ignored, so records come back in
                // storage order. No paging cookie is returned, unlike the real server.
                int count = expression.PageInfo.Count > 0 ? expression.PageInfo.Count : 5000;
                int page = Math.Max(expression.PageInfo.PageNumber, 1);
                return new EntityCollection(matches.Skip((page - 1) * count).Take(count).Select(e => Copy(e, expression.ColumnSet)).ToList()) { EntityName = expression.EntityName, MoreRecords = matches.Count > page * count };
            }
            return RetrieveFetch(XElement.Parse(((FetchExpression)query).Query));
        }

        private EntityCollection RetrieveFetch(XElement fetch)
        {
            XElement entityNode = fetch.Element("entity");
            string entityName = (string)entityNode.Attribute("name");
            ColumnSet columns = entityNode.Element("all-attributes") != null ? new ColumnSet(true) : new ColumnSet(entityNode.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());
            // Every condition, nested or not, is tested as equality and all of them must hold,
            // whatever its operator or filter type. Orders and link entities are ignored, whereas
            // the real server honours them all.
            List<Entity> found = All(entityName)
                .Where(e => entityNode.Descendants("condition").All(c => Compare(e, (string)c.Attribute("attribute"), ConditionOperator.Equal, (string)c.Attribute("value"))))
                .ToList();

            int count = fetch.Attribute("count") != null ? (int)fetch.Attribute("count") : 5000;
            int page = fetch.Attribute("page") != null ? (int)fetch.Attribute("page") : 1;
            EntityCollection result = new EntityCollection(found.Skip((page - 1) * count).Take(count).Select(e => Copy(e, columns)).ToList());
            result.EntityName = entityName;
            result.MoreRecords = found.Count > page * count;
            return result;
        }

        private static bool Matches(Entity entity, FilterExpression filter)
        {
            IEnumerable<bool> results = filter.Conditions.Select(c => Compare(entity, c.AttributeName, c.Operator, Convert.ToString(c.Values.FirstOrDefault())))
                .Concat(filter.Filters.Select(f => Matches(entity, f)));
            return filter.FilterOperator == LogicalOperator.Or ? !results.Any() || results.Any(r => r) : results.All(r => r);
        }

        /// <summary>
        /// Compares as the server does: option sets by value, references by id, text ignoring case.
        /// </summary>
        private static bool Compare(Entity entity, string attribute, ConditionOperator op, string value)
        {
            if (!entity.Contains(attribute))
            {
                return false;
            }
            object stored = entity[attribute];
            string text = stored is OptionSetValue ? ((OptionSetValue)stored).Value.ToString()
                : stored is EntityReference ? ((EntityReference)stored).Id.ToString()
                : Convert.ToString(stored);
            switch (op)
            {
                case ConditionOperator.Equal:
                    return string.Equals(text, value, StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.BeginsWith:
                    return text.StartsWith(value, StringComparison.OrdinalIgnoreCase);
                case ConditionOperator.EndsWith:
                    return text.EndsWith(value, StringComparison.OrdinalIgnoreCase);
                // Only three operators are handled here. The real server supports many more, such
                // as null tests, range comparisons and in.
                default:
                    throw new NotSupportedException("Condition operator " + op);
            }
        }

        #endregion

        #region requests

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            Executed.Add(request.RequestName);
            OrganizationResponse response = new OrganizationResponse { ResponseName = request.RequestName };
            Entity solution = null;
            if (request.Parameters.ContainsKey("SolutionUniqueName"))
            {
                solution = FindSolution((string)request["SolutionUniqueName"]);
                if (solution == null)
                {
                    throw new InvalidOperationException("Could not find solution " + request["SolutionUniqueName"]);
                }
            }

            if (request is CreateRequest)
            {
                response = new CreateResponse();
                response.Results["id"] = Create(((CreateRequest)request).Target);
            }
            else if (request is UpdateRequest)
            {
                Update(((UpdateRequest)request).Target);
                response = new UpdateResponse();
            }
            else if (request is AssignRequest)
            {
                Find(((AssignRequest)request).Target.LogicalName, ((AssignRequest)request).Target.Id)["ownerid"] = ((AssignRequest)request).Assignee;
                response = new AssignResponse();
            }
            else if (request is SetStateRequest)
            {
                SetStateRequest setState = (SetStateRequest)request;
                Entity entity = Find(setState.EntityMoniker.LogicalName, setState.EntityMoniker.Id);
                entity["statecode"] = new OptionSetValue(setState.State.Value);
                // -1 asks for the default status of the state: active 1, inactive 2.
                entity["statuscode"] = new OptionSetValue(setState.Status.Value == -1 ? setState.State.Value + 1 : setState.Status.Value);
                response = new SetStateResponse();
            }
            else if (request is RetrieveEntityRequest)
            {
                response = new RetrieveEntityResponse();
                response.Results["EntityMetadata"] = GetEntityMetadata(((RetrieveEntityRequest)request).LogicalName);
            }
            else if (request is RetrieveAllEntitiesRequest)
            {
                response = new RetrieveAllEntitiesResponse();
                response.Results["EntityMetadata"] = Metadata.Values.ToArray();
            }
            else if (request is DeleteEntityRequest)
            {
                // Deleting an entity here answers with a plain OrganizationResponse rather than
                // the DeleteEntityResponse the real service returns.
                GetEntityMetadata(((DeleteEntityRequest)request).LogicalName);
                Metadata.Remove(((DeleteEntityRequest)request).LogicalName);
                records.Remove(((DeleteEntityRequest)request).LogicalName);
            }
            else if (request is DeleteAttributeRequest)
            {
                DeleteAttributeRequest delete = (DeleteAttributeRequest)request;
                EntityMetadata entity = GetEntityMetadata(delete.EntityLogicalName);
                if (!entity.Attributes.Any(a => a.LogicalName == delete.LogicalName))
                {
                    throw new InvalidOperationException("Could not find attribute " + delete.LogicalName);
                }
                SetAttributes(entity, entity.Attributes.Where(a => a.LogicalName != delete.LogicalName).ToArray());
            }
            else if (request is ExportSolutionRequest)
            {
                response = new ExportSolutionResponse();
                response.Results["ExportSolutionFile"] = ExportSolution((ExportSolutionRequest)request);
            }
            else if (request is ImportSolutionRequest)
            {
                ImportSolution(((ImportSolutionRequest)request).CustomizationFile);
                response = new ImportSolutionResponse();
            }
            else if (request is QueryExpressionToFetchXmlRequest)
            {
                response = new QueryExpressionToFetchXmlResponse();
                response.Results["FetchXml"] = ToFetchXml(((QueryExpressionToFetchXmlRequest)request).Query as QueryExpression);
            }
            else if (!(request is PublishAllXmlRequest))
            {
                throw new NotSupportedException("Request " + request.RequestName);
            }

            if (solution != null)
            {
                // A solution component is recorded only for a web resource target, and other
                // targets throw. The real server adds a component of whichever solution-aware type
                // is created.
                Entity target = (Entity)request["Target"];
                if (target.LogicalName != "webresource")
                {
                    throw new NotSupportedException("Solution components of type " + target.LogicalName);
                }
                AddRootComponent(solution, 61, (string)target["name"]);
            }
            return response;
        }

        /// <summary>
        /// Adds a root component (type and schema name or id, as solution.xml names it) to a
        /// solution unless the solution holds it already.
        /// </summary>
        private void AddRootComponent(Entity solution, int type, string schemaName, Guid? objectId = null)
        {
            if (!RootComponents(solution).Any(c => ((OptionSetValue)c["componenttype"]).Value == type && (string)c["schemaname"] == schemaName && (Guid?)c["objectid"] == objectId))
            {
                Create(new Entity("solutioncomponent") { ["solutionid"] = solution.ToEntityReference(), ["componenttype"] = new OptionSetValue(type), ["schemaname"] = schemaName, ["objectid"] = objectId });
            }
        }

        private IEnumerable<Entity> RootComponents(Entity solution)
        {
            return All("solutioncomponent").Where(c => ((EntityReference)c["solutionid"]).Id == solution.Id);
        }

        private Entity FindSolution(string uniqueName)
        {
            return All("solution").FirstOrDefault(s => string.Equals((string)s["uniquename"], uniqueName, StringComparison.OrdinalIgnoreCase));
        }

        private byte[] ExportSolution(ExportSolutionRequest request)
        {
            Entity solution = FindSolution(request.SolutionName);
            if (solution == null)
            {
                throw new InvalidOperationException("Could not find solution " + request.SolutionName);
            }
            XElement manifest = new XElement("ImportExportXml",
                new XElement("SolutionManifest",
                    new XElement("UniqueName", solution["uniquename"]),
                    new XElement("Version", solution["version"]),
                    new XElement("Managed", request.Managed ? 1 : 0),
                    new XElement("RootComponents", RootComponents(solution).Select(c => new XElement("RootComponent",
                        new XAttribute("type", ((OptionSetValue)c["componenttype"]).Value), c["schemaname"] != null ? new XAttribute("schemaName", c["schemaname"]) : new XAttribute("id", ((Guid)c["objectid"]).ToString("B")))))));
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    Write(zip, "solution.xml", manifest.ToString());
                    // customizations.xml holds no components, and solution.xml carries only the
                    // name, version, managed flag and root components. A real export also contains
                    // the components' definitions.
                    Write(zip, "customizations.xml", new XElement("ImportExportXml", new XElement("Entities")).ToString());
                }
                return stream.ToArray();
            }
        }

        private static void Write(ZipArchive zip, string name, string text)
        {
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(text);
            }
        }

        private void ImportSolution(byte[] file)
        {
            XElement manifest;
            using (ZipArchive zip = new ZipArchive(new MemoryStream(file)))
            {
                ZipArchiveEntry entry = zip.GetEntry("solution.xml");
                if (entry == null)
                {
                    throw new InvalidOperationException("The solution file holds no solution.xml");
                }
                manifest = XElement.Load(entry.Open()).Element("SolutionManifest");
            }
            Entity solution = FindSolution((string)manifest.Element("UniqueName")) ?? new Entity("solution");
            solution["uniquename"] = (string)manifest.Element("UniqueName");
            solution["version"] = (string)manifest.Element("Version");
            solution["ismanaged"] = (string)manifest.Element("Managed") == "1";
            if (solution.Id == Guid.Empty)
            {
                solution.Id = Create(solution);
            }
            // Only the manifest is read and customizations.xml is not applied, so no entity,
            // attribute or web resource is created, unlike a real import.
            foreach (XElement component in manifest.Elements("RootComponents").Elements("RootComponent"))
            {
                AddRootComponent(solution, (int)component.Attribute("type"), (string)component.Attribute("schemaName"), (Guid?)component.Attribute("id"));
            }
        }

        private static string ToFetchXml(QueryExpression query)
        {
            XElement entity = new XElement("entity", new XAttribute("name", query.EntityName));
            if (query.ColumnSet.AllColumns)
            {
                entity.Add(new XElement("all-attributes"));
            }
            entity.Add(query.ColumnSet.Columns.Select(c => new XElement("attribute", new XAttribute("name", c))));
            if (query.Criteria.Conditions.Count > 0 || query.Criteria.Filters.Count > 0)
            {
                entity.Add(ToFetchFilter(query.Criteria));
            }
            return new XElement("fetch", new XAttribute("mapping", "logical"), new XAttribute("distinct", query.Distinct ? "true" : "false"), entity).ToString(SaveOptions.DisableFormatting);
        }

        private static XElement ToFetchFilter(FilterExpression filter)
        {
            Dictionary<ConditionOperator, string> operators = new Dictionary<ConditionOperator, string> { { ConditionOperator.Equal, "eq" }, { ConditionOperator.BeginsWith, "begins-with" }, { ConditionOperator.EndsWith, "ends-with" } };
            return new XElement("filter", new XAttribute("type", filter.FilterOperator == LogicalOperator.Or ? "or" : "and"),
                filter.Conditions.Select(c => new XElement("condition", new XAttribute("attribute", c.AttributeName), new XAttribute("operator", operators[c.Operator]), new XAttribute("value", c.Values.FirstOrDefault()))),
                filter.Filters.Select(ToFetchFilter));
        }

        #endregion

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            // Associate and Disassociate always throw here, whereas the real service creates and
            // removes the relationship links.
            throw new NotSupportedException("Associate");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Disassociate");
        }
    }
}
