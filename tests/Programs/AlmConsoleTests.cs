/*
 * Tests the ALM console against an unpacked solution folder that each test builds fresh in its own
 * temp folder. The constructor writes a manifest and component files, and several of those files
 * belong to components the manifest no longer names. One test checks which stale components the
 * analyser flags, another drives VisualStudioProject directly, and the rest start the built
 * console exe as a child process with the tool folders linked in. TreeItems, WriteProject and
 * ProjectItems turn the disk tree and the project's Include items into the same sorted "Kind path"
 * strings, so the tests can compare them directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xrm.AlmFramework.Console;
using Xunit;

namespace Garvanex.Tests.Programs
{
    /// <summary>
    /// Sharing the Programs collection keeps these tests serial with the SolutionManager tests,
    /// which also start the programs.
    /// </summary>
    [Collection("Programs")]
    public class AlmConsoleTests
    {
        /// <summary>
        /// Four levels up from the test output folder. The exe and stub paths below are built from
        /// this, so the build layout must keep that depth.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        private static readonly string Console = Path.Combine(Root, "003_XrmAlmFrameworkConsole/bin/Debug/net48/Xrm.AlmFramework.Console.exe");
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own folder and never sees
        /// another test's files.
        /// </summary>
        private readonly string work = ProgramsCollection.TempFolder();
        /// <summary>
        /// The solution sits at work/Crm/Solution and the project file one level up in work/Crm, so
        /// every project Include path starts with "Solution\".
        /// </summary>
        private readonly string solution;

        /// <summary>
        /// An unpacked solution: what Other/Solution.xml names, and components it no longer names.
        /// </summary>
        public AlmConsoleTests()
        {
            solution = Path.Combine(work, "Crm", "Solution");
            // The manifest names account, the workflow with id {0a1b}, new_script.js,
            // new_config.xml, new_older, the Core.Plugins assembly and new_kept_set. The new_old,
            // OldPlugins, Old.xaml, new_gone.xml and new_gone_set files written below are the
            // stale set the analyser test expects.
            Write("Other/Solution.xml", "<ImportExportXml><SolutionManifest><UniqueName>Core</UniqueName><RootComponents>" +
                "<RootComponent type='1' schemaName='account'/><RootComponent type='29' id='{0a1b}'/><RootComponent type='61' schemaName='new_script.js'/><RootComponent type='61' schemaName='new_config.xml'/><RootComponent type='1' schemaName='new_older'/>" +
                "<RootComponent type='91' schemaName='Core.Plugins, Version=1.0.0.0'/><RootComponent type='9' schemaName='new_kept_set'/></RootComponents></SolutionManifest></ImportExportXml>");
            Write("Entities/account/Entity.xml", "<Entity/>");
            Write("Entities/new_old/Entity.xml", "<Entity/>");
            // The manifest names new_older but not new_old. Only matching on the whole folder name
            // keeps new_older and flags new_old.
            Write("Entities/new_older/Entity.xml", "<Entity/>");
            // The plugin folders carry a numeric suffix, so they are told apart by the FullName
            // inside their data file rather than by the folder name.
            Write("PluginAssemblies/CorePlugins-1/CorePlugins.dll.data.xml", "<PluginAssembly FullName='Core.Plugins, Version=1.0.0.0'/>");
            Write("PluginAssemblies/OldPlugins-2/OldPlugins.dll.data.xml", "<PluginAssembly FullName='Old.Plugins, Version=1.0.0.0'/>");
            Write("Workflows/Approve.xaml", "<Activity/>");
            // The workflow is known only by the WorkflowId in its data file. Old's id is not in
            // the manifest, so both Old.xaml and its data file are expected as targets.
            Write("Workflows/Approve.xaml.data.xml", "<Workflow WorkflowId='{0a1b}'/>");
            Write("Workflows/Old.xaml", "<Activity/>");
            Write("Workflows/Old.xaml.data.xml", "<Workflow WorkflowId='{9f9f}'/>");
            Write("WebResources/new_script.js", "var a;");
            Write("WebResources/new_config.xml", "<config/>");
            Write("WebResources/new_config.xml.data.xml", "<WebResource/>");
            Write("WebResources/new_gone.xml", "<gone/>");
            Write("WebResources/new_gone.xml.data.xml", "<WebResource/>");
            Write("OptionSets/new_kept_set.xml", "<optionset/>");
            Write("OptionSets/new_gone_set.xml", "<optionset/>");
            // Roles and Templates are not named in the manifest, and they are not in the
            // analyser's expected list either.
            Write("Roles/Old Role.xml", "<Role/>");
            Write("Templates/Old.xml", "<Template/>");
        }

        /// <summary>
        /// Missing parent folders are created first, and existing files are overwritten. The
        /// relative paths use forward slashes.
        /// </summary>
        private void Write(string relativePath, string text)
        {
            string path = Path.Combine(solution, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// The solution folder, its subfolders and files as Visual Studio lists them in the
        /// project: kind, then the path relative to the project with backslashes.
        /// </summary>
        private string[] TreeItems()
        {
            // The root folder is added by hand because GetDirectories leaves it out. Each path
            // then loses its "work/Crm/" prefix and takes backslashes: for example,
            // work/Crm/Solution/Entities/account becomes "Folder Solution\Entities\account".
            return Directory.GetDirectories(solution, "*", SearchOption.AllDirectories).Select(d => "Folder " + d).Concat(new[] { "Folder " + solution })
                .Concat(Directory.GetFiles(solution, "*", SearchOption.AllDirectories).Select(f => "Content " + f))
                .Select(i => i.Replace(Path.Combine(work, "Crm") + "/", "").Replace('/', '\\')).OrderBy(i => i).ToArray();
        }

        private string WriteProject(IEnumerable<string> items)
        {
            string projectFile = Path.Combine(work, "Crm", "Crm.csproj");
            // Each item is split at its first space only, so a path that contains spaces stays
            // whole. For example, "Content Solution\Roles\Old Role.xml" becomes <Content
            // Include="Solution\Roles\Old Role.xml" />. The MSBuild namespace is set on the root,
            // and the item elements inherit it.
            File.WriteAllText(projectFile, "<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><ItemGroup>" +
                string.Concat(items.Select(i => i.Split(new[] { ' ' }, 2)).Select(i => string.Format("<{0} Include=\"{1}\" />", i[0], i[1]))) + "</ItemGroup></Project>");
            return projectFile;
        }

        private static string[] ProjectItems(string projectFile)
        {
            // Every element that has an Include is read, whatever its namespace, by its local
            // name. The result is sorted, so it compares directly with TreeItems.
            return XDocument.Load(projectFile).Descendants().Where(e => e.Attribute("Include") != null).Select(e => e.Name.LocalName + " " + (string)e.Attribute("Include")).OrderBy(i => i).ToArray();
        }

        private static string Normal(string path)
        {
            // Target paths may use backslashes. Converting them to slashes and then to a full path
            // makes them equal to the Path.Combine results in the expected list.
            return Path.GetFullPath(path.Replace('\\', '/'));
        }

        private string Tool(string folder, string link)
        {
            Directory.CreateDirectory(Path.Combine(work, "tools"));
            // The link is made by running ln -s. WaitForExit makes sure the link exists before the
            // console starts, and the trailing slash returned matches the folder form the switches
            // take.
            Process.Start("ln", "-s \"" + Path.Combine(Root, folder) + "\" \"" + Path.Combine(work, "tools", link) + "\"").WaitForExit();
            return Path.Combine(work, "tools", link) + "/";
        }

        private string Tools()
        {
            // TF and SolutionPackager point at stub builds, while SolutionManager points at the
            // real built program.
            return string.Format("/Tf:{0} /SolutionPackager:{1} /SolutionManager:{2}", Tool("stubs/TF/bin/Debug/net48", "tf"),
                Tool("stubs/SolutionPackager/bin/Debug/net48", "solutionpackager"), Tool("004_GarvanexCrmSolutionManager/bin/Debug/net48", "solutionmanager"));
        }

        [Fact]
        public void AnalyserListsComponentsTheManifestNoLongerNames()
        {
            // The solution folder is passed with a trailing slash.
            List<CrmSolutionAnalyser.Target> targets = new CrmSolutionAnalyser(Path.Combine(solution, "Other/Solution.xml")).IdentifyDeletions(solution + "/");

            string[] expected = { "Entities/new_old", "PluginAssemblies/OldPlugins-2", "Workflows/Old.xaml.data.xml", "Workflows/Old.xaml", "WebResources/new_gone.xml", "WebResources/new_gone.xml.data.xml", "OptionSets/new_gone_set.xml" };
            // Both sides are normalised full paths in sorted order, so neither order nor separator
            // style affects the comparison.
            Assert.Equal(expected.Select(p => Path.Combine(solution, p)).OrderBy(p => p), targets.Select(t => Normal(t.Path)).OrderBy(p => p));
            // An entity is flagged as its whole folder rather than as its individual files.
            Assert.Equal(CrmSolutionAnalyser.Target.TargetType.Folder, targets.Single(t => t.Path.EndsWith("new_old")).Type);
        }

        [Fact]
        public void ProjectFilesAreAddedRemovedAndSaved()
        {
            // Keep.txt is in the project but not on disk. Because Remove only acts on the targets
            // it is given, Keep.txt must still be there after the save.
            string projectFile = WriteProject(TreeItems().Concat(new[] { "Content Keep.txt" }));
            Write("Entities/account/FormXml/main.xml", "<form/>");
            // These files are created after the project is written, so AddFiles has to pick them
            // up. The apostrophes and ampersand must survive being written into XML attributes.
            Write("Workflows/Send Customer's & Partner's Mail.xaml", "<Activity/>");
            Write("Workflows/Old Customer's Mail.xaml", "<Activity/>");

            VisualStudioProject project = new VisualStudioProject(projectFile);
            project.AddFiles(solution);
            // The removal covers one folder and two files. One of those files is only added by
            // AddFiles a line earlier.
            project.Remove(new List<CrmSolutionAnalyser.Target> { new CrmSolutionAnalyser.Target(CrmSolutionAnalyser.Target.TargetType.Folder, Path.Combine(solution, "Entities/new_old")), new CrmSolutionAnalyser.Target(CrmSolutionAnalyser.Target.TargetType.File, Path.Combine(solution, "WebResources/new_gone.xml")),
                new CrmSolutionAnalyser.Target(CrmSolutionAnalyser.Target.TargetType.File, Path.Combine(solution, "Workflows/Old Customer's Mail.xaml")) });
            project.Save();
            // The disk is changed to match the removals, so TreeItems afterwards describes exactly
            // what the saved project should list.
            Directory.Delete(Path.Combine(solution, "Entities/new_old"), true);
            File.Delete(Path.Combine(solution, "WebResources/new_gone.xml"));
            File.Delete(Path.Combine(solution, "Workflows/Old Customer's Mail.xaml"));

            // An empty xmlns would show up if added elements were created outside the MSBuild
            // namespace.
            Assert.DoesNotContain("xmlns=\"\"", File.ReadAllText(projectFile));
            Assert.Equal(TreeItems().Concat(new[] { "Content Keep.txt" }).OrderBy(i => i), ProjectItems(projectFile));
        }

        [Fact]
        public void BuildDeploySolutionPacksImportsAndCleansUp()
        {
            // The CRM URL is not expected to answer, so the import fails. The run must still
            // report completion and clean up afterwards.
            Tuple<int, string> run = ProgramsCollection.Start(Console, "BuildDeploySolution /SolutionName:Core /Folder:" + solution + " /CrmUrl:http://127.0.0.1:9/XRMServices/2011/Organization.svc /CrmDomain:CORP /CrmUsername:builder /CrmPassword:Secret9 /Nologo " + Tools());

            Assert.Contains("Packed ", run.Item2);
            Assert.Contains("Import /Path:", run.Item2);
            // The echoed import command shows the password only in masked form.
            Assert.Contains("/Password:\"********\"", run.Item2);
            Assert.DoesNotContain("Secret9", run.Item2);
            // The error must come after the import starts. If "Importing solution:" is missing,
            // IndexOf returns -1, Substring throws, and the test fails.
            Assert.Contains("-- ERROR --", run.Item2.Substring(run.Item2.IndexOf("Importing solution:")));
            Assert.Contains("Completed BuildDeploySolution", run.Item2);
            // The console's Temp folder beside the solution must be gone after the run.
            Assert.False(Directory.Exists(Path.Combine(work, "Crm", "Temp")));
        }

        [Fact]
        public void SourceControlSolutionUpdatesTheProjectAndDeletesStaleItems()
        {
            // The project starts out matching the tree exactly; everything written after this line
            // is new to it.
            string projectFile = WriteProject(TreeItems());
            // Not yet in the project: a new file, and a stale component's folder and file.
            Write("Entities/account/FormXml/main.xml", "<form/>");
            // Neither new_oldthing nor new_late_set is named in the manifest, so both must be
            // deleted even though they were never in the project. main.xml belongs to account,
            // which is named, so it stays.
            Write("Entities/new_oldthing/Entity.xml", "<Entity/>");
            Write("OptionSets/new_late_set.xml", "<optionset/>");
            // {yyyyMMdd} is filled in with the run date. The final assertion rebuilds the same
            // name from today's date.
            string log = Path.Combine(work, "alm_{yyyyMMdd}.log");

            Tuple<int, string> run = ProgramsCollection.Start(Console, "SourceControlSolution /SolutionName:Core /Folder:" + solution + " /ProjectFile:" + projectFile + " /DeployWebResources:" + Path.Combine(solution, "WebResources") +
                " /CrmUrl:http://127.0.0.1:9/XRMServices/2011/Organization.svc /TfsDomain:CORP /TfsUsername:tfs /TfsPassword:Secret9 /IncrementVersion /Log:" + log + " /Nologo " + Tools());

            // After the run, the project lists exactly what is left on disk: stale items have gone
            // from both, and the new form file has been added.
            Assert.Equal(TreeItems(), ProjectItems(projectFile));
            Assert.False(Directory.Exists(Path.Combine(solution, "Entities/new_old")));
            Assert.False(Directory.Exists(Path.Combine(solution, "Entities/new_oldthing")));
            Assert.False(File.Exists(Path.Combine(solution, "OptionSets/new_late_set.xml")));
            Assert.False(File.Exists(Path.Combine(solution, "WebResources/new_gone.xml")));
            Assert.True(File.Exists(Path.Combine(solution, "WebResources/new_config.xml")));
            Assert.True(File.Exists(Path.Combine(solution, "Entities/new_older/Entity.xml")));
            Assert.Contains(@"Content Solution\Entities\account\FormXml\main.xml", TreeItems());
            Assert.Contains("ImportWebResources /Directory:", run.Item2);
            Assert.Contains("Export /OutputPath:", run.Item2);
            Assert.Contains("/IncrementVersion", run.Item2);
            Assert.Contains("does not exist", run.Item2);
            // The TF stub echoes the checked-in folder and the domain-qualified user.
            Assert.Contains("tf checkin " + Path.Combine(work, "Crm") + " /recursive as CORP\\tfs (policy override: Automated Build - Source Control Solution)", run.Item2);
            Assert.DoesNotContain("Secret9", run.Item2);
            Assert.Contains("Completed SourceControlSolution", File.ReadAllText(log.Replace("{yyyyMMdd}", DateTime.Now.ToString("yyyyMMdd"))));
        }

        [Fact]
        public void UsageAndMissingSwitchesAreReported()
        {
            Assert.Contains("Usage: Xrm.AlmFramework.Console.exe", ProgramsCollection.Start(Console, "").Item2);

            Tuple<int, string> run = ProgramsCollection.Start(Console, "SourceControlSolution /SolutionName:Core /Nologo");

            // A missing mandatory switch is reported in the output while the exit code stays 0.
            Assert.Equal(0, run.Item1);
            Assert.Contains("-- ERROR --", run.Item2);
            Assert.Contains("TF exe path is a mandatory parameter.", run.Item2);
        }
    }
}
