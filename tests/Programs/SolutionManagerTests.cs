/*
 * Runs the SolutionManager program in-process through reflection against an in-memory
 * OrganizationService stub, and defines the collection and process helpers the console tests also
 * use. Each test's constructor puts a fresh stub and the connecting username into the program's
 * private static fields. As a result, Main and the other private static methods work on the stub,
 * and this shared static state is why the collection runs serially. Tests seed records, call Main
 * with switches, and then check records, the stub's Executed request names, files and logs. The
 * last test starts the real exe to check usage text and error logging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Garvanex.Crm;
using Garvanex.Tests.Crm;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Stubs.Crm;
using Xunit;

namespace Garvanex.Tests.Programs
{
    /// <summary>
    /// The program tests share the console programs' static state and working folder, so they run
    /// one after another.
    /// </summary>
    [CollectionDefinition("Programs", DisableParallelization = true)]
    public class ProgramsCollection
    {
        /// <summary>
        /// Runs a built program under Mono from its own folder and returns its exit code and output.
        /// </summary>
        public static Tuple<int, string> Start(string exe, string arguments)
        {
            // The exe path is quoted and runs with its own folder as the working directory. Only
            // standard output is captured.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(exe) };
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before WaitForExit, which avoids blocking if the child
                // fills the pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        public static string TempFolder()
        {
            // A "N"-format Guid gives a unique name with no separators. The folder is not deleted
            // afterwards.
            string folder = Path.Combine(Path.GetTempPath(), "prog" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    [Collection("Programs")]
    public class SolutionManagerTests
    {
        /// <summary>
        /// The type is resolved by its assembly-qualified name, so SolutionManager must be loadable
        /// from the test folder.
        /// </summary>
        private static readonly Type Program = Type.GetType("Garvanex.Crm.SolutionManager.Program, SolutionManager");
        private readonly OrganizationService service = new OrganizationService();

        public SolutionManagerTests()
        {
            // The constructor runs once per test, so each test replaces the previous test's stub
            // in the static field.
            Program.GetField("service", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, service);
            // The Import test finds the systemuser with this domain name and expects workflows to
            // be assigned to it.
            Program.GetField("ConnectionUsername", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, @"CORP\builder");
        }

        private static void Call(string method, params object[] arguments)
        {
            // Any exception thrown by the method reaches the caller wrapped in
            // TargetInvocationException.
            Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }

        private static void Main(params string[] arguments)
        {
            // /NoLogo and /NoPrompt are appended to every in-process run.
            Call("Main", new object[] { arguments.Concat(new[] { "/NoLogo", "/NoPrompt" }).ToArray() });
        }

        private string Version()
        {
            return (string)XrmProvider.RetrieveEntity(service, "solution", new[] { "version" }, "uniquename", "Core", new List<ConditionOperator> { ConditionOperator.Equal })["version"];
        }

        [Fact]
        public void ExportIncrementsPublishesAndSavesTheSolutionFile()
        {
            service.Create(new Entity("solution") { ["uniquename"] = "Core", ["version"] = "2.1.0.9" });
            string output = ProgramsCollection.TempFolder();

            Main("Export", "/SolutionName:Core", "/IncrementVersion", "/PublishAll", "/OutputPath:" + output);

            Assert.Equal("2.1.0.10", Version());
            Assert.True(File.Exists(Path.Combine(output, "Core_2_1_0_10.zip")));
            // The publish must come before the export.
            Assert.Equal(new[] { "PublishAllXml", "ExportSolution" }, service.Executed);
        }

        [Fact]
        public void ImportAssignsWorkflowsImportsActivatesStepsAndPublishes()
        {
            Guid builder = service.Create(new Entity("systemuser") { ["domainname"] = @"CORP\builder" });
            Guid workflow = service.Create(new Entity("workflow") { ["name"] = "Approve" });
            // The step starts out with statuscode 2. /ActivateAll must change it to 1.
            Guid step = service.Create(new Entity("sdkmessageprocessingstep") { ["statecode"] = new OptionSetValue(1), ["statuscode"] = new OptionSetValue(2) });
            OrganizationService source = new OrganizationService();
            source.Create(new Entity("solution") { ["uniquename"] = "Core", ["version"] = "3.0.0.1" });
            string file = Path.Combine(ProgramsCollection.TempFolder(), "Core.zip");
            File.WriteAllBytes(file, XrmSolutionManager.ExportSolution(source, "Core", false, false, false, false, false, false, false, false, false, false));

            Main("Import", "/Path:" + file, "/ActivateAll", "/PublishAll");

            Assert.Equal(builder, ((EntityReference)service.Retrieve("workflow", workflow, new ColumnSet(true))["ownerid"]).Id);
            Assert.Equal("3.0.0.1", Version());
            Assert.Equal(1, ((OptionSetValue)service.Retrieve("sdkmessageprocessingstep", step, new ColumnSet(true))["statuscode"]).Value);
            Assert.Equal(new[] { "Assign", "ImportSolution", "SetState", "PublishAllXml" }, service.Executed);
        }

        [Fact]
        public void UpdateSolutionIncrementsTheVersionOrReportsAFailedCall()
        {
            // A two-part version also has its last part raised: 1.0 becomes 1.1.
            service.Create(new Entity("solution") { ["uniquename"] = "Core", ["version"] = "1.0" });
            string missing = "Missing" + Guid.NewGuid().ToString("N");

            Main("UpdateSolution", "/SolutionName:Core", "/IncrementVersion");
            Main("UpdateSolution", "/SolutionName:" + missing, "/IncrementVersion");
            // The missing solution is reported through Environment.ExitCode rather than by
            // throwing. Resetting it keeps a later test, or the test process's own exit, from
            // seeing 1.
            int exitCode = Environment.ExitCode;
            Environment.ExitCode = 0;

            Assert.Equal("1.1", Version());
            Assert.Equal(1, exitCode);
            Assert.Contains("The solution " + missing + " can not be found.", File.ReadAllText("/tmp/garvanex-tests/GarvanexTests_exceptions.log"));
        }

        [Fact]
        public void WebResourcesTakeTheirTypeFromTheFolderName()
        {
            service.Create(new Entity("solution") { ["uniquename"] = "Core", ["version"] = "1.0" });
            string root = ProgramsCollection.TempFolder();
            // The folder name carries the type in parentheses. The test expects JScript to map to
            // 3 and HTML to 1.
            Directory.CreateDirectory(Path.Combine(root, "Script (JScript)"));
            Directory.CreateDirectory(Path.Combine(root, "Web Page (HTML)"));
            File.WriteAllText(Path.Combine(root, "Script (JScript)", "new_form.js"), "var a;");
            File.WriteAllText(Path.Combine(root, "Web Page (HTML)", "new_page.htm"), "<p/>");

            Call("ImportWebResourcesRecursive", service, "Core", root);

            Dictionary<string, int> types = XrmProvider.GetAllEntities(service, "webresource", new[] { "name", "webresourcetype" }).ToDictionary(e => (string)e["name"], e => ((OptionSetValue)e["webresourcetype"]).Value);
            Assert.Equal(new Dictionary<string, int> { { "new_form.js", 3 }, { "new_page.htm", 1 } }, types);
        }

        [Fact]
        public void RemoveDeletedEntitiesDeletesMatchingLabelsUnlessPreviewed()
        {
            // Only a label that starts with DELETE matches. "Keep DELETE" has DELETE at the end,
            // so new_keep stays.
            service.AddEntity("new_old", "DELETE Old things");
            service.AddEntity("new_keep", "Keep DELETE");

            // /Preview must leave both entities in place.
            Main("RemoveDeletedEntities", "/Preview");
            Assert.Equal(2, service.Metadata.Count);

            Main("RemoveDeletedEntities");
            Assert.Equal(new[] { "new_keep" }, service.Metadata.Keys);
        }

        [Fact]
        public void RemoveDeletedAttributesDeletesMatchingLabelsUnlessPreviewed()
        {
            service.AddEntity("contact", "Contact", XrmTests.Picklist("new_flag", "DELETE flag"), XrmTests.Picklist("new_kind", "Kind"));

            // The last argument is the preview flag: true keeps both attributes, and false deletes
            // new_flag.
            Call("RemoveDeletedAttributesForEntity", service, "contact", "(^DELETE\\b|^DELETE)", true);
            Assert.Equal(2, service.Metadata["contact"].Attributes.Length);

            Call("RemoveDeletedAttributesForEntity", service, "contact", "(^DELETE\\b|^DELETE)", false);
            Assert.Equal(new[] { "new_kind" }, service.Metadata["contact"].Attributes.Select(a => a.LogicalName));
        }

        [Fact]
        public void StartedWithoutArgumentsShowsUsageAndReportsAndLogsErrors()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../004_GarvanexCrmSolutionManager/bin/Debug/net48/SolutionManager.exe");
            string log = "/tmp/garvanex/SolutionManager_" + DateTime.Now.ToString("yyyyMMdd") + ".log";

            Assert.Contains("Usage: SolutionManager.exe", ProgramsCollection.Start(exe, "").Item2);
            // The URL is not expected to answer, so GetOrganisationService fails. Exit code 1 and
            // its stack trace in the dated log are what the test checks.
            Tuple<int, string> failed = ProgramsCollection.Start(exe, "Export /SolutionName:Core /Url:\"http://127.0.0.1:9/XRMServices/2011/Organization.svc\" /Timeout:10 /NoLogo");

            Assert.Equal(1, failed.Item1);
            Assert.Contains("-- ERROR --", failed.Item2);
            Assert.Contains("at Garvanex.Crm.SolutionManager.Program.GetOrganisationService", File.ReadAllText(log));
        }
    }
}
