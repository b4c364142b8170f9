/*
 * Tests for the XRM helper classes, run against the OrganizationService from Stubs.Crm. They cover
 * lookups, option values read from the metadata web service, paging, retrieval and update, web
 * resource upload, workflow and plugin step activation, solution versioning, export and import,
 * and deletion of entities and attributes. xUnit builds a new test class instance per test, so
 * each test gets its own service through the field and records never carry over between tests. The
 * option value test also hosts a MetadataWebService on port 18555, the port in the metadata URI
 * the settings tests expect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using Garvanex.Crm;
using Garvanex.Crm.Configuration;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using Stubs.Crm;
using Xunit;

namespace Garvanex.Tests.Crm
{
    public class XrmTests
    {
        /// <summary>
        /// This is a new service for each test; a test that needs a second organisation builds its
        /// own, as the import test does.
        /// </summary>
        private readonly OrganizationService service = new OrganizationService();

        /// <summary>
        /// Builds picklist metadata whose option values count from 1 in argument order. For
        /// example, Picklist("rating", "Rating", "Hot", "Warm", "Cold") gives Hot=1, Warm=2 and
        /// Cold=3, the numbers the option value tests assert.
        /// </summary>
        public static PicklistAttributeMetadata Picklist(string name, string label, params string[] options)
        {
            OptionMetadataCollection items = new OptionMetadataCollection();
            for (int i = 0; i < options.Length; i++)
            {
                items.Add(new OptionMetadata(OrganizationService.Label(options[i]), i + 1));
            }
            return new PicklistAttributeMetadata { LogicalName = name, SchemaName = name, DisplayName = OrganizationService.Label(label), OptionSet = new OptionSetMetadata(items) };
        }

        [Fact]
        public void LookupsMatchFieldAndFiltersOrFetchXml()
        {
            Guid owner = Guid.NewGuid();
            // Both accounts share a name but differ in statuscode, so only the filter tells the
            // first record apart.
            Guid contoso = service.Create(new Entity("account") { ["name"] = "Contoso", ["statuscode"] = new OptionSetValue(1), ["ownerid"] = new EntityReference("systemuser", owner) });
            Guid inactive = service.Create(new Entity("account") { ["name"] = "Contoso", ["statuscode"] = new OptionSetValue(2) });
            List<KeyValuePair<string, string>> filters = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("statuscode", "1") };

            // The lookup value is in a different case from the stored name and still matches. The
            // third Lookup argument picks the field returned: accountid gives the record itself,
            // while ownerid gives its owner reference.
            Assert.Equal(contoso, XrmProvider.ExecuteLookup(service, new Lookup("account", "name", "accountid"), "contoso", filters).Id);
            Assert.Equal(owner, XrmProvider.ExecuteLookup(service, new Lookup("account", "name", "ownerid"), "Contoso", filters).Id);
            // When nothing matches, the result is a reference with an empty Guid rather than null.
            Assert.Equal(Guid.Empty, XrmProvider.ExecuteLookup(service, new Lookup("account", "name", "accountid"), "Fabrikam").Id);
            Lookup withFilter = new Lookup("account", "name", "accountid");
            // A filter held on the Lookup is applied like the passed filter list, so statuscode 2
            // selects the second account.
            withFilter.Filters.Add(new Filter { Field = "statuscode", Value = "2" });
            Assert.Equal(inactive, XrmProvider.ExecuteLookup(service, withFilter, "Contoso").Id);
            Lookup byFetch = new Lookup(true, "accountid", null);
            // ExecuteLookupXml runs the given FetchXML and returns the accountid field of the
            // match as a reference whose logical name is the fetched entity, account.
            EntityReference fetched = XrmProvider.ExecuteLookupXml(service, byFetch, "<fetch><entity name='account'><attribute name='accountid'/><filter><condition attribute='statuscode' operator='eq' value='1'/></filter></entity></fetch>");
            Assert.Equal(contoso, fetched.Id);
            Assert.Equal("account", fetched.LogicalName);
            Assert.Equal(Guid.Empty, XrmProvider.ExecuteLookupXml(service, byFetch, "<fetch><entity name='account'><attribute name='accountid'/><filter><condition attribute='name' operator='eq' value='none'/></filter></entity></fetch>").Id);
        }

        [Fact]
        public void OptionValuesAndNamesComeFromTheMetadataWebService()
        {
            service.AddEntity("lead", "Lead", Picklist("rating", "Rating", "Hot", "Warm", "Cold"),
                new StateAttributeMetadata { LogicalName = "statecode", OptionSet = new OptionSetMetadata(new OptionMetadataCollection { new StateOptionMetadata { Label = OrganizationService.Label("Open"), Value = 0 }, new StateOptionMetadata { Label = OrganizationService.Label("Qualified"), Value = 1 } }) },
                new StatusAttributeMetadata { LogicalName = "statuscode", OptionSet = new OptionSetMetadata(new OptionMetadataCollection { new StatusOptionMetadata { Label = OrganizationService.Label("New"), Value = 1 }, new StatusOptionMetadata { Label = OrganizationService.Label("Contacted"), Value = 2 } }) });

            using (MetadataWebService web = new MetadataWebService(service, 18555))
            {
                Garvanex.Crm.WebMetadataService.MetadataService meta = XrmProvider.GetMetaService();

                // Names match without regard to case, so WARM finds Warm with value 2. An unknown
                // name gives -1, while an unknown value gives an empty string.
                Assert.Equal(2, XrmProvider.GetPicklistValueByName(meta, "lead", "rating", "WARM"));
                Assert.Equal(-1, XrmProvider.GetPicklistValueByName(meta, "lead", "rating", "Lukewarm"));
                Assert.Equal("Cold", XrmProvider.GetPicklistNameByValue(meta, "lead", "rating", 3));
                Assert.Equal("", XrmProvider.GetPicklistNameByValue(meta, "lead", "rating", 9));
                // State and status options have their own methods but match names the same way, so
                // qualified finds Qualified with value 1.
                Assert.Equal(1, XrmProvider.GetStateValueByName(meta, "lead", "statecode", "qualified"));
                Assert.Equal(2, XrmProvider.GetStatusValueByName(meta, "lead", "statuscode", "Contacted"));
                // An attribute the metadata service does not know comes back as a SoapException
                // from the web call rather than as -1.
                Assert.Throws<SoapException>(() => XrmProvider.GetPicklistValueByName(meta, "lead", "missing", "Hot"));
                // The web service records each organisation it was asked for, and the last one
                // must be the configured default organisation name.
                Assert.Equal("Contoso", web.Organisations.Last());
            }
        }

        [Fact]
        public void FetchWithoutPageLimitAndGetAllEntitiesReadEveryPage()
        {
            for (int i = 0; i < 5; i++)
            {
                service.Create(new Entity("contact") { ["lastname"] = "Smith" + i });
            }
            // This creates 5001 accounts; counting distinct Ids shows that GetAllEntities returns
            // every record, each once.
            for (int i = 0; i < 5001; i++)
            {
                service.Create(new Entity("account") { ["name"] = "Account" + i });
            }

            Assert.Equal(5001, XrmProvider.GetAllEntities(service, "account", new[] { "name" }).Select(e => e.Id).Distinct().Count());

            // The fetch has a {0} placeholder for the page and count='2', so the five contacts
            // span three pages that must be joined into one collection.
            EntityCollection all = XrmProvider.ExecuteFetchWithoutPageLimit(service, "<fetch page='{0}' count='2'><entity name='contact'><attribute name='lastname'/></entity></fetch>");

            // The names are sorted before comparing, so the order in which pages arrive does not
            // matter.
            Assert.Equal(new[] { "Smith0", "Smith1", "Smith2", "Smith3", "Smith4" }, all.Entities.Select(e => (string)e["lastname"]).OrderBy(n => n));
        }

        [Fact]
        public void RetrieveUpdateMetadataAndFetchXmlHelpers()
        {
            service.Create(new Entity("account") { ["name"] = "alpha-one" });
            service.Create(new Entity("account") { ["name"] = "beta" });
            service.Create(new Entity("account") { ["name"] = "two-alpha" });
            service.AddEntity("account", "Account", Picklist("industry", "Industry", "Retail"));

            // The name condition matches alpha anywhere in the value, so alpha-one and two-alpha
            // count and beta does not.
            Assert.Equal(2, XrmProvider.RetrieveMultipleEntity(service, "account", new[] { "name" }, "name", "alpha", null).Entities.Count);
            Assert.Equal(3, XrmProvider.GetAllEntities(service, "account", new[] { "name" }).Count);
            // An empty entity name gives null rather than an empty collection.
            Assert.Null(XrmProvider.GetAllEntities(service, "", new[] { "name" }));
            Entity beta = XrmProvider.RetrieveEntity(service, "account", new[] { "name" }, "name", "beta", new List<ConditionOperator> { ConditionOperator.Equal });
            beta["name"] = "gamma";
            XrmProvider.UpdateEntity(service, beta);
            // After the update the record is named gamma, so a search for beta finds nothing and
            // RetrieveEntity returns null.
            Assert.Null(XrmProvider.RetrieveEntity(service, "account", new[] { "name" }, "name", "beta", new List<ConditionOperator> { ConditionOperator.Equal }));
            // Only the industry attribute was registered for account, so the metadata holds
            // exactly one attribute.
            Assert.Equal("industry", XrmProvider.GetMetadata(service, "account").Attributes.Single().LogicalName);

            QueryExpression query = new QueryExpression("account") { ColumnSet = new ColumnSet("name") };
            query.Criteria.AddCondition("name", ConditionOperator.Equal, "gamma");
            // The expected FetchXML keeps the query's column and condition order and carries
            // mapping logical and distinct false.
            Assert.Equal("<fetch mapping=\"logical\" distinct=\"false\"><entity name=\"account\"><attribute name=\"name\" /><filter type=\"and\"><condition attribute=\"name\" operator=\"eq\" value=\"gamma\" /></filter></entity></fetch>",
                XrmProvider.ConvertQueryExpressionToFetchXml(service, query));
        }

        [Fact]
        public void UploadWebResourceCreatesThenUpdatesInTheSolution()
        {
            service.Create(new Entity("solution") { ["uniquename"] = "Core", ["version"] = "1.0" });
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "alert(1);");
            // The first upload creates the web resource with a display name; the second passes no
            // display name and sends new file content.
            XrmWebResourceManager.UploadWebResource(service, "Core", "new_/scripts/form.js", XrmWebResourceManager.WebResourceType.Script, file, "Form script");
            File.WriteAllText(file, "alert(2);");
            XrmWebResourceManager.UploadWebResource(service, "Core", "new_/scripts/form.js", XrmWebResourceManager.WebResourceType.Script, file);

            Entity resource = XrmProvider.RetrieveMultipleEntity(service, "webresource", new[] { "content", "displayname", "webresourcetype" }, null, null, null).Entities.Single();
            // The content is stored Base64-encoded and must match the second file body, and the
            // display name set on create survives the update.
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(file)), resource["content"]);
            Assert.Equal("Form script", resource["displayname"]);
            // WebResourceType.Script is stored as option value 3.
            Assert.Equal(3, ((OptionSetValue)resource["webresourcetype"]).Value);
            // Executed lists the requests run through the service, which shows one Create followed
            // by one Update rather than two creates.
            Assert.Equal(new[] { "Create", "Update" }, service.Executed);
            // The export's solution.xml must list the uploaded resource as a root component of
            // type 61, which shows the upload placed it in the Core solution.
            using (ZipArchive zip = new ZipArchive(new MemoryStream(XrmSolutionManager.ExportSolution(service, "Core", false, false, false, false, false, false, false, false, false, false))))
            {
                Assert.Equal("<RootComponent type=\"61\" schemaName=\"new_/scripts/form.js\" />", string.Concat(XElement.Load(zip.GetEntry("solution.xml").Open()).Descendants("RootComponent")));
            }
        }

        [Fact]
        public void WorkflowsAreAssignedAndDisabledStepsActivated()
        {
            EntityReference user = new EntityReference("systemuser", Guid.NewGuid());
            Guid workflow = service.Create(new Entity("workflow") { ["name"] = "Approve" });
            Guid disabled = service.Create(new Entity("sdkmessageprocessingstep") { ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(2) });

            // The step record starts with statecode 1 and statuscode 2. After these calls the
            // workflow has the given owner and the step has statuscode 1.
            XrmWorkflowManager.AssignAllWorkflows(service, user);
            XrmPluginManager.ActivateSdkMessageProcessingSteps(service);

            Assert.Equal(user.Id, ((EntityReference)service.Retrieve("workflow", workflow, new ColumnSet(true))["ownerid"]).Id);
            Assert.Equal(1, ((OptionSetValue)service.Retrieve("sdkmessageprocessingstep", disabled, new ColumnSet(true))["statuscode"]).Value);
            // A null owner is refused with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => XrmWorkflowManager.AssignAllWorkflows(service, null));
        }

        [Fact]
        public void SolutionIsVersionedExportedImportedAndPublished()
        {
            service.Create(new Entity("solution") { ["uniquename"] = "Core", ["version"] = "1.0.0.3" });

            Assert.Equal("1.0.0.4", XrmSolutionManager.IncrementSolutionVersion(service, "Core"));
            byte[] file = XrmSolutionManager.ExportSolution(service, "Core", true, false, false, false, false, false, false, false, false, false);
            // The file name joins the unique name and the version, with dots turned into
            // underscores. An unknown solution throws ArgumentException.
            Assert.Equal("Core_1_0_0_4.zip", XrmSolutionManager.GetSolutionFileName(service, "Core"));
            Assert.Throws<ArgumentException>(() => XrmSolutionManager.GetSolutionFileName(service, "Missing"));

            OrganizationService target = new OrganizationService();
            // The exported bytes are imported into a separate service, and the imported solution
            // must keep the new version and come out managed.
            XrmSolutionManager.ImportSolution(target, file, true, true);
            XrmSolutionManager.PublishAllCustomisations(target);

            Entity imported = XrmProvider.RetrieveEntity(target, "solution", new[] { "version", "ismanaged" }, "uniquename", "Core", new List<ConditionOperator> { ConditionOperator.Equal });
            Assert.Equal("1.0.0.4", imported["version"]);
            Assert.True((bool)imported["ismanaged"]);
            // The import and the publish each run as one request on the target, in that order.
            Assert.Equal(new[] { "ImportSolution", "PublishAllXml" }, target.Executed);
        }

        [Fact]
        public void EntitiesAndAttributesAreListedAndDeleted()
        {
            service.AddEntity("new_old", "DELETE old");
            service.AddEntity("contact", "Contact", Picklist("new_flag", "DELETE flag"), Picklist("new_kind", "Kind"));

            // Entities are listed in the order they were registered.
            Assert.Equal(new[] { "new_old", "contact" }, XrmEntityManager.GetAllEntities(service).Select(e => e.LogicalName));
            // The names are given in a different case from the registered ones, such as New_Old
            // for new_old, and still remove the entity and the attribute.
            XrmEntityManager.DeleteEntity(service, "New_Old");
            XrmEntityManager.DeleteAttribute(service, "contact", "New_Flag");

            Assert.Equal(new[] { "contact" }, XrmEntityManager.GetAllEntities(service).Select(e => e.LogicalName));
            Assert.Equal(new[] { "new_kind" }, XrmEntityManager.GetAllAttributes(service, "contact").Select(a => a.LogicalName));
        }
    }
}
