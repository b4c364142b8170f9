using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xrm.AlmFramework.Console;
using Xunit;

namespace Garvanex.Tests.Programs
{
    [Collection("Programs")]
    public class AlmConsoleTests
    {
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        private static readonly string Console = Path.Combine(Root, "003_XrmAlmFrameworkConsole/bin/Debug/net48/Xrm.AlmFramework.Console.exe");
        private readonly string work = ProgramsCollection.TempFolder();
        private readonly string solution;

        /// <summary>
        /// An unpacked solution: what Other/Solution.xml names, and components it no longer names.
        /// </summary>
        public AlmConsoleTests()
        {
            solution = Path.Combine(work, "Crm", "Solution");
            Write("Other/Solution.xml", "<ImportExportXml><SolutionManifest><UniqueName>Core</UniqueName><RootComponents>" +
                "<RootComponent type='1' schemaName='account'/><RootComponent type='29' id='{0a1b}'/><RootComponent type='61' schemaName='new_script.js'/>" +
                "<RootComponent type='91' schemaName='Core.Plugins, Version=1.0.0.0'/><RootComponent type='9' schemaName='new_kept_set'/></RootComponents></SolutionManifest></ImportExportXml>");
            Write("Entities/account/Entity.xml", "<Entity/>");
            Write("Entities/new_old/Entity.xml", "<Entity/>");
            Write("PluginAssemblies/CorePlugins-1/CorePlugins.dll.data.xml", "<PluginAssembly FullName='Core.Plugins, Version=1.0.0.0'/>");
            Write("PluginAssemblies/OldPlugins-2/OldPlugins.dll.data.xml", "<PluginAssembly FullName='Old.Plugins, Version=1.0.0.0'/>");
            Write("Workflows/Approve.xaml", "<Activity/>");
            Write("Workflows/Approve.xaml.data.xml", "<Workflow WorkflowId='{0a1b}'/>");
            Write("Workflows/Old.xaml", "<Activity/>");
            Write("Workflows/Old.xaml.data.xml", "<Workflow WorkflowId='{9f9f}'/>");
            Write("WebResources/new_script.js", "var a;");
            Write("WebResources/new_gone.js", "var b;");
            Write("WebResources/new_gone.js.data.xml", "<WebResource/>");
            Write("OptionSets/new_kept_set.xml", "<optionset/>");
            Write("OptionSets/new_gone_set.xml", "<optionset/>");
            Write("Roles/Old Role.xml", "<Role/>");
            Write("Templates/Old.xml", "<Template/>");
        }

        private void Write(string relativePath, string text)
        {
            string path = Path.Combine(solution, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private static string Normal(string path)
        {
            return Path.GetFullPath(path.Replace('\\', '/'));
        }

        private string Tool(string folder, string link)
        {
            Directory.CreateDirectory(Path.Combine(work, "tools"));
            Process.Start("ln", "-s \"" + Path.Combine(Root, folder) + "\" \"" + Path.Combine(work, "tools", link) + "\"").WaitForExit();
            return Path.Combine(work, "tools", link) + "/";
        }

        private string Tools()
        {
            return string.Format("/Tf:{0} /SolutionPackager:{1} /SolutionManager:{2}", Tool("stubs/TF/bin/Debug/net48", "tf"),
                Tool("stubs/SolutionPackager/bin/Debug/net48", "solutionpackager"), Tool("004_GarvanexCrmSolutionManager/bin/Debug/net48", "solutionmanager"));
        }

        [Fact]
        public void AnalyserListsComponentsTheManifestNoLongerNames()
        {
            List<CrmSolutionAnalyser.Target> targets = new CrmSolutionAnalyser(Path.Combine(solution, "Other/Solution.xml")).IdentifyDeletions(solution + "/");

            string[] expected = { "Entities/new_old", "PluginAssemblies/OldPlugins-2", "Workflows/Old.xaml.data.xml", "Workflows/Old.xaml", "WebResources/new_gone.js", "WebResources/new_gone.js.data.xml", "OptionSets/new_gone_set.xml" };
            Assert.Equal(expected.Select(p => Path.Combine(solution, p)).OrderBy(p => p), targets.Select(t => Normal(t.Path)).OrderBy(p => p));
            Assert.Equal(CrmSolutionAnalyser.Target.TargetType.Folder, targets.Single(t => t.Path.EndsWith("new_old")).Type);
        }

        [Fact]
        public void ProjectFilesAreAddedRemovedAndSaved()
        {
            string projectFile = Path.Combine(work, "Crm", "Crm.csproj");
            File.WriteAllText(projectFile, "<Project xmlns='http://schemas.microsoft.com/developer/msbuild/2003'><ItemGroup><Content Include='Keep.txt' /></ItemGroup></Project>");

            VisualStudioProject project = new VisualStudioProject(projectFile);
            project.AddFiles(solution);
            project.Save();
            project = new VisualStudioProject(projectFile);
            project.AddFiles(solution);
            project.Remove(new List<CrmSolutionAnalyser.Target> { new CrmSolutionAnalyser.Target(CrmSolutionAnalyser.Target.TargetType.Folder, Path.Combine(solution, "Entities/new_old")), new CrmSolutionAnalyser.Target(CrmSolutionAnalyser.Target.TargetType.File, Path.Combine(solution, "WebResources/new_gone.js")) });
            project.Save();

            string saved = File.ReadAllText(projectFile);
            Assert.DoesNotContain("xmlns=\"\"", saved);
            Assert.Contains("Include=\"Keep.txt\"", saved);
            Assert.Equal(1, saved.Split(new[] { "Entities/account/Entity.xml\"" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("<Folder Include=\"/Solution\"", saved);
            Assert.DoesNotContain("new_old", saved);
            Assert.DoesNotContain("new_gone.js\"", saved);
            Assert.Contains("new_gone.js.data.xml", saved);
        }

        [Fact]
        public void BuildDeploySolutionPacksImportsAndCleansUp()
        {
            Tuple<int, string> run = ProgramsCollection.Start(Console, "BuildDeploySolution /SolutionName:Core /Folder:" + solution + " /CrmUrl:http://127.0.0.1:9/XRMServices/2011/Organization.svc /CrmDomain:CORP /CrmUsername:builder /CrmPassword:Secret9 /Nologo " + Tools());

            Assert.Contains("Packed ", run.Item2);
            Assert.Contains("Import /Path:", run.Item2);
            Assert.Contains("/Password:********", run.Item2);
            Assert.DoesNotContain("Secret9", run.Item2);
            Assert.Contains("-- ERROR --", run.Item2.Substring(run.Item2.IndexOf("Importing solution:")));
            Assert.Contains("Completed BuildDeploySolution", run.Item2);
            Assert.False(Directory.Exists(Path.Combine(work, "Crm", "Temp")));
        }

        [Fact]
        public void SourceControlSolutionUpdatesTheProjectAndDeletesStaleItems()
        {
            string projectFile = Path.Combine(work, "Crm", "Crm.csproj");
            File.WriteAllText(projectFile, "<Project xmlns='http://schemas.microsoft.com/developer/msbuild/2003'></Project>");
            // The project as an earlier run left it: the folder is given with a trailing backslash.
            VisualStudioProject project = new VisualStudioProject(projectFile);
            project.AddFiles(solution + "\\");
            project.Save();
            Write("Entities/account/FormXml/main.xml", "<form/>");
            string log = Path.Combine(work, "alm_{yyyyMMdd}.log");

            Tuple<int, string> run = ProgramsCollection.Start(Console, "SourceControlSolution /SolutionName:Core /Folder:" + solution + " /ProjectFile:" + projectFile + " /DeployWebResources:" + Path.Combine(solution, "WebResources") +
                " /CrmUrl:http://127.0.0.1:9/XRMServices/2011/Organization.svc /TfsDomain:CORP /TfsUsername:tfs /TfsPassword:Secret9 /IncrementVersion /Log:" + log + " /Nologo " + Tools());

            string saved = File.ReadAllText(projectFile);
            Assert.Contains("Entities/account/FormXml/main.xml", saved);
            Assert.DoesNotContain("new_old", saved);
            Assert.DoesNotContain("OldPlugins", saved);
            Assert.False(Directory.Exists(Path.Combine(solution, "Entities/new_old")));
            Assert.False(File.Exists(Path.Combine(solution, "WebResources/new_gone.js")));
            Assert.True(File.Exists(Path.Combine(solution, "WebResources/new_script.js")));
            Assert.Contains("ImportWebResources /Directory:", run.Item2);
            Assert.Contains("Export /OutputPath:", run.Item2);
            Assert.Contains("/IncrementVersion", run.Item2);
            Assert.Contains("does not exist", run.Item2);
            Assert.Contains("tf checkin " + Path.Combine(work, "Crm") + " /recursive as CORP\\tfs (policy override: Automated Build - Source Control Solution)", run.Item2);
            Assert.DoesNotContain("Secret9", run.Item2);
            Assert.Contains("Completed SourceControlSolution", File.ReadAllText(log.Replace("{yyyyMMdd}", DateTime.Now.ToString("yyyyMMdd"))));
        }

        [Fact]
        public void UsageAndMissingSwitchesAreReported()
        {
            Assert.Contains("Usage: Xrm.AlmFramework.Console.exe", ProgramsCollection.Start(Console, "").Item2);

            Tuple<int, string> run = ProgramsCollection.Start(Console, "SourceControlSolution /SolutionName:Core /Nologo");

            Assert.Equal(0, run.Item1);
            Assert.Contains("-- ERROR --", run.Item2);
            Assert.Contains("TF exe path is a mandatory parameter.", run.Item2);
        }
    }
}
