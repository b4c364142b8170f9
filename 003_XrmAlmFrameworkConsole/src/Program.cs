/*
 * Moves a CRM solution between a CRM server, a source-control workspace and a Visual Studio
 * project by running three external tools: tf.exe, SolutionManager.exe and SolutionPackager.exe.
 * Main first parses the command line into static fields and sets up trace listeners. It then runs
 * each bare word as a command, in the order given. SourceControlSolution exports the solution,
 * unpacks it over the solution folder, updates the project file and checks everything in;
 * BuildDeploySolution packs that folder and imports it back into CRM. Every step reads the same
 * static settings, shares a temporary working folder beside the solution folder and reports
 * through Trace, so logging must be set up before any step runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Xrm.AlmFramework.Console
{
    /// <summary>
    /// All state lives in static fields filled by AssignArguments, so every command depends on
    /// ProcessArguments having run first.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Parsed switches as pairs of lower-cased name and value; a switch given without a colon
        /// gets an empty value. Duplicates are kept, but every lookup takes the first match.
        /// </summary>
        static List<Tuple<string,string>> switches;
        /// <summary>
        /// Bare words that were not switches; Main treats each one as a command name and matches it
        /// case-sensitively.
        /// </summary>
        static List<string> arguments;
        /// <summary>
        /// The three tool paths may be given as a folder ending in a backslash; the validation
        /// methods append the exe name when the path does not already end with it.
        /// </summary>
        static string tfExePath;
        static string solutionManagerExePath;
        static string solutionPackagerExePath;
        static string solutionName;
        /// <summary>
        /// Once set and non-empty, this always ends in a backslash, because later code strips the
        /// last character with Substring(0, Length - 1) to pass the path without its trailing
        /// separator.
        /// </summary>
        static string folder;
        /// <summary>
        /// Temp folder beside the solution folder: C:\Src\Sol\ gives C:\Src\Sol\..\Temp\.
        /// </summary>
        static string workingFolder;
        /// <summary>
        /// True whenever the IncrementVersion switch is present, whatever its value.
        /// </summary>
        static bool incrementVersion;
        static string projectFile;
        /// <summary>
        /// Stays null unless the DeployWebResources switch is given; SourceControlSolution checks
        /// this to decide whether to deploy web resources first.
        /// </summary>
        static string deployWebResourcesPath;

        /// <summary>
        /// CRM connection settings passed to SolutionManager.exe; HideSecrets masks the password
        /// before any command line is traced.
        /// </summary>
        static string crmUrl;
        static string crmDomain;
        static string crmUsername;
        static string crmPassword;

        static string tfsCollectionUrl;
        static string tfsDomain;
        static string tfsUsername;
        static string tfsPassword;

        /// <summary>
        /// Parses, then sets up logging, then dispatches, in that order, because SetUpLogging and
        /// DisplayBanner read the parsed switches. An exception from any command stops the
        /// remaining commands and is written through DisplayError, and the process still ends
        /// normally.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                ProcessArguments(args);
                SetUpLogging();
                DisplayBanner();                

                // time to display help?
                foreach (string arg in arguments)
                {
                    // Commands run in command-line order, so "SourceControlSolution
                    // BuildDeploySolution" exports and checks in before it deploys. Unknown words
                    // are ignored without any message.
                    switch (arg)
                    {
                        // The "?" command is queued both for an empty command line and for a /?
                        // switch.
                        case "?":
                            DisplayUsage();                            
                            break;
                        case "SourceControlSolution":
                            SourceControlSolution();
                            break;
                        case "BuildDeploySolution":                            
                            BuildDeploySolution();                            
                            break;
                        default:
                            break;
                    }

                }
            }
            catch (Exception ex)
            {
                DisplayError(ex);
            }

            // Keeps the console window open when the program runs under a debugger.
            if (Debugger.IsAttached)
            {
                System.Console.WriteLine("Press any key to continue...");
                System.Console.ReadKey();
            }

        }

        private static void ProcessArguments(string[] args)
        {
            switches = new List<Tuple<string,string>>();
            arguments = new List<string>();


            // With no arguments at all, only the usage text is shown.
            if (args.Length == 0)
            {
                arguments.Add("?");
            }
            else
            {
                foreach (string arg in args)
                {
                    if (arg.StartsWith(@"\") || arg.StartsWith(@"/") || arg.StartsWith(@"-"))
                    {

                        if (arg.Contains(":"))
                        {
                            // The split happens at the first colon only, so values keep their own
                            // colons: /Folder:C:\Src gives the name "folder" and the value
                            // "C:\Src". The name is lower-cased, the value keeps its case and any
                            // quote characters are removed from it.
                            int firstColonPos = arg.IndexOf(":");
                            switches.Add(new Tuple<string, string>(arg.Substring(1, firstColonPos -1 ).ToLower(), arg.Substring(firstColonPos + 1).Replace("\"","")));
                        }
                        else
                        {
                            // A /? switch queues the help command and is still recorded as a
                            // switch.
                            if (arg.Substring(1).ToLower() == "?")
                            {
                                arguments.Add("?");
                            }
                            switches.Add(new Tuple<string, string>(arg.Substring(1).ToLower(), string.Empty));
                        }
                        
                    }
                    else
                    {
                        arguments.Add(arg);
                    }

                }
            }

            // Switch values are copied into fields only after every argument has been parsed.
            AssignArguments();
            
        }

        /// <summary>
        /// Copies each known switch into its field by matching lower-case names, and the first
        /// occurrence of a repeated switch wins. A field whose switch is absent keeps its earlier
        /// value, which is null on a first run.
        /// </summary>
        private static void AssignArguments()
        {
            if (switches.FirstOrDefault(c => c.Item1 == "Tf".ToLower()) != null)
            {
                tfExePath = switches.FirstOrDefault(c => c.Item1 == "Tf".ToLower()).Item2;
            }
            if (switches.FirstOrDefault(c => c.Item1 == "SolutionManager".ToLower()) != null)
            {
                solutionManagerExePath = switches.FirstOrDefault(c => c.Item1 == "SolutionManager".ToLower()).Item2;
            }
            if (switches.FirstOrDefault(c => c.Item1 == "SolutionPackager".ToLower()) != null)
            {
                solutionPackagerExePath = switches.FirstOrDefault(c => c.Item1 == "SolutionPackager".ToLower()).Item2;
            }            
            if (switches.FirstOrDefault(c => c.Item1 == "CrmUrl".ToLower()) != null)
            {
                crmUrl = switches.FirstOrDefault(c => c.Item1 == "CrmUrl".ToLower()).Item2;
            }
            if (switches.FirstOrDefault(c => c.Item1 == "CrmDomain".ToLower()) != null)
            {
                crmDomain = switches.FirstOrDefault(c => c.Item1 == "CrmDomain".ToLower()).Item2;
            }
            if (switches.FirstOrDefault(c => c.Item1 == "CrmUsername".ToLower()) != null)
            {
                crmUsername = switches.FirstOrDefault(c => c.Item1 == "CrmUsername".ToLower()).Item2;
            }
            if (switches.FirstOrDefault(c => c.Item1 == "crmPassword".ToLower()) != null)
            {
                crmPassword = switches.FirstOrDefault(c => c.Item1 == "crmPassword".ToLower()).Item2;
            }
            if (switches.FirstOrDefault(c => c.Item1 == "TfsUrl".ToLower()) != null)
            {
                tfsCollectionUrl = switches.FirstOrDefault(c => c.Item1 == "TfsUrl".ToLower()).Item2;
            }
            if (switches.FirstOrDefault(c => c.Item1 == "TfsDomain".ToLower()) != null)
            {
                tfsDomain = switches.FirstOrDefault(c => c.Item1 == "TfsDomain".ToLower()).Item2;
            }
            if (switches.FirstOrDefault(c => c.Item1 == "TfsUsername".ToLower()) != null)
            {
                tfsUsername = switches.FirstOrDefault(c => c.Item1 == "TfsUsername".ToLower()).Item2;
            }
            if (switches.FirstOrDefault(c => c.Item1 == "TfsPassword".ToLower()) != null)
            {
                tfsPassword = switches.FirstOrDefault(c => c.Item1 == "TfsPassword".ToLower()).Item2;
            }
            if (switches.FirstOrDefault(c => c.Item1 == "SolutionName".ToLower()) != null)
            {
                solutionName = switches.FirstOrDefault(c => c.Item1 == "SolutionName".ToLower()).Item2;
            }
            if (switches.FirstOrDefault(c => c.Item1 == "ProjectFile".ToLower()) != null)
            {
                projectFile = switches.FirstOrDefault(c => c.Item1 == "ProjectFile".ToLower()).Item2;
            }
            if (switches.FirstOrDefault(c => c.Item1 == "Folder".ToLower()) != null)
            {
                folder = switches.FirstOrDefault(c => c.Item1 == "Folder".ToLower()).Item2;

                // The trailing backslash lets later code append sub-paths such as
                // Other\Solution.xml and trim one character for tools that want no trailing
                // separator. An empty value stays empty, and validation rejects it later.
                if (folder.Length > 0 && !folder.EndsWith(@"\"))
                {
                    folder += @"\";
                }
                
            }
            if (switches.FirstOrDefault(c => c.Item1 == "DeployWebResources".ToLower()) != null)
            {
                deployWebResourcesPath = switches.FirstOrDefault(c => c.Item1 == "DeployWebResources".ToLower()).Item2;
            }
            incrementVersion = switches.Any(c => c.Item1 == "IncrementVersion".ToLower());

            // This is computed even when Folder is absent; the null folder then concatenates as
            // empty, giving the relative path ..\Temp\.
            workingFolder = folder + @"..\Temp\";
            
        }



        /// <summary>
        /// Checks the settings SourceControlSolution needs, throwing at the first failure. It also
        /// normalises the tool path fields in place: C:\Tools\ becomes C:\Tools\TF.exe, which must
        /// then exist. Because the exe name is appended without a separator, a folder value has to
        /// end in a backslash.
        /// </summary>
        private static void ValidateSourceControlSolutionArgs()
        {
            if (string.IsNullOrEmpty(solutionName))
            {
                throw new ArgumentNullException("SolutionName", "Solution Name is a mandatory parameter.");
            }

            if (string.IsNullOrEmpty(tfExePath))
            {
                throw new ArgumentNullException("TF", "TF exe path is a mandatory parameter.");
            }
            // The suffix test is case-insensitive, so a path that already ends in tf.exe or TF.EXE
            // is left as it is.
            if (!tfExePath.ToLower().EndsWith(@"tf.exe"))
            {
                tfExePath += @"TF.exe";
            }
            if (!File.Exists(tfExePath))
            {
                throw new ArgumentException(@"TF executable path is invalid - " + tfExePath);
            }

            if (string.IsNullOrEmpty(solutionManagerExePath))
            {
                throw new ArgumentNullException("SolutionManager", "Solution Manager exe path is a mandatory parameter.");
            }
            if (!solutionManagerExePath.ToLower().EndsWith(@"solutionmanager.exe"))
            {
                solutionManagerExePath += @"SolutionManager.exe";
            }
            if (!File.Exists(solutionManagerExePath))
            {
                throw new ArgumentException(@"Solution Manager executable path is invalid - " + solutionManagerExePath);
            }

            if (string.IsNullOrEmpty(solutionPackagerExePath))
            {
                throw new ArgumentNullException("SolutionPackager", "Solution Packager exe path is a mandatory parameter.");
            }
            if (!solutionPackagerExePath.ToLower().EndsWith(@"solutionpackager.exe"))
            {
                solutionPackagerExePath += @"SolutionPackager.exe";
            }
            if (!File.Exists(solutionPackagerExePath))
            {
                throw new ArgumentException(@"Solution Packager executable path is invalid - " + solutionPackagerExePath);
            }

            if (string.IsNullOrEmpty(folder))
            {
                throw new ArgumentNullException("Folder", "Folder is a mandatory parameter.");
            }


        }

        /// <summary>
        /// Brings the solution from CRM into source control. It optionally deploys web resources,
        /// exports the solution zip into the working folder, gets latest and checks out the parent
        /// of the solution folder, and extracts the zip over the folder. It then works out
        /// deletions, updates the project file, pends adds and deletes, and checks in. Checkout
        /// comes before the extract so the extract and the project save can overwrite workspace
        /// files. The project is saved before the checkin so its change goes in with everything
        /// else.
        /// </summary>
        private static void SourceControlSolution()
        {

            Trace.WriteLine("Starting SourceControlSolution...." + DateTime.Now.ToString("dd / MMM / yyyy HH:mm:ss"));

            ValidateSourceControlSolutionArgs();

            // Runs before the export, so the exported solution reflects the web resources just
            // published.
            if (deployWebResourcesPath != null)
            {
                DeployWebResources();
            }


            // The folder is recreated empty so that GetExportedFileName finds only the zip written
            // by this export.
            CreateWorkingFolder();

            #region export solution            

            string args = string.Format(@"Export /OutputPath:""{0}"" /SolutionName:{1} /PublishAll /Timeout:1200 /Url:""{2}"" /Domain:""{3}"" /Username:""{4}"" /Password:""{5}"" /NoPrompt /NoLogo", workingFolder.Substring(0, workingFolder.Length - 1), solutionName, crmUrl, crmDomain, crmUsername, crmPassword);
            if (incrementVersion)
            {
                args += " /IncrementVersion";
            }
            // Only the traced copy is masked; the arguments passed to the tool still carry the
            // credentials.
            Trace.WriteLine(@"Exporting solution:" + solutionManagerExePath + " " + HideSecrets(args));
            ExecuteSubProcess(solutionManagerExePath, @"SolutionManager.exe", args);

            #endregion

            #region Update folder

            // This must run after the export, since it picks up whatever file the export left in
            // the working folder.
            string masterZipFileName = GetExportedFileName();

           

            //get latest, checkout and recursive delete folder for Solution
            args = string.Format(@" get ""{0}.."" /recursive /login:""{1}\{2}"",""{3}"" /noprompt", folder, tfsDomain, tfsUsername, tfsPassword);
            // The target is folder plus "..", the parent of the solution folder, so items beside
            // the solution folder are fetched too.
            Trace.WriteLine(@"TFS Get Latest: " + tfExePath + " " + HideSecrets(args));
            ExecuteSubProcess(tfExePath, "tf.exe", args);


            // Checks out the same parent folder recursively, so that every existing file under it
            // has a pending edit before the extract writes over it.
            args = string.Format(@" checkout ""{0}.."" /recursive /login:""{1}\{2}"",""{3}"" /noprompt", folder, tfsDomain, tfsUsername, tfsPassword);
            Trace.WriteLine(@"TFS Checkout: " + tfExePath + " " + HideSecrets(args));
            ExecuteSubProcess(tfExePath, "tf.exe", args);


            // Use the SolutionPackager in Extract mode with the clobber option to overwrite. No file deletion 
            args = string.Format(@" /a:Extract /zipfile:""{0}"" /folder:""{1}"" /allowDelete:No /clobber /nologo", masterZipFileName, folder.Substring(0, folder.Length - 1));
            // Extract with /allowDelete:No and /clobber overwrites changed files but leaves
            // removed components on disk. Those components are found next and deleted through
            // source control instead.
            Trace.WriteLine(string.Format("Unpacking solution file: {0}", masterZipFileName));
            ExecuteSubProcess(solutionPackagerExePath, @"SolutionPackager.exe", args);


            // identify files to remove, remove from project, remove fro solution (checkout, delete, check in)
            List<CrmSolutionAnalyser.Target> filesForDeletion = GetFilesForDeletion()            ;

            // The deletion list is built from the freshly extracted Solution.xml before the
            // project file is changed.
            Trace.WriteLine(string.Format("{0} items identified for deletion.", filesForDeletion.Count));                


            // update and add visual studio project items
            VisualStudioProject vsp = new VisualStudioProject(projectFile);
            // Adds the files under the solution folder to the project, removes the deletion
            // targets and then writes the project file, in that order.
            vsp.AddFiles(folder);
            vsp.Remove(filesForDeletion);
            vsp.Save();

            // Check in changes from temp folder  
            args = string.Format(" add \"{0}\" /recursive /login:\"{1}\\{2}\",\"{3}\" /noprompt", folder.Substring(0, folder.Length - 1), tfsDomain, tfsUsername, tfsPassword);
            // Pends adds for files under the solution folder, such as those the extract created,
            // so they go into the same checkin.
            Trace.WriteLine("TFS Add: " + tfExePath + " " + HideSecrets(args));
            ExecuteSubProcess(tfExePath, "tf.exe", args);



            // TFS UNDO and delete directory
            foreach (CrmSolutionAnalyser.Target target in filesForDeletion)
            {
                // For each target, undo first drops the pending change left by the earlier
                // recursive checkout, and then the delete is pended.
                args = string.Format(@" undo ""{0}"" /recursive /login:""{1}\{2}"",""{3}"" /noprompt", target.Path, tfsDomain, tfsUsername, tfsPassword);
                Trace.WriteLine("TFS Undo: " + tfExePath + " " + HideSecrets(args));
                ExecuteSubProcess(tfExePath, "tf.exe", args);

                args = string.Format(@" delete ""{0}"" /recursive /login:""{1}\{2}"",""{3}"" /noprompt", target.Path, tfsDomain, tfsUsername, tfsPassword);
                Trace.WriteLine("TFS Delete: " + tfExePath + " " + HideSecrets(args));
                ExecuteSubProcess(tfExePath, "tf.exe", args);

            }     

            // Check in changes from temp folder
            args = string.Format(@" checkin ""{0}.."" /recursive /login:""{1}\{2}"",""{3}"" /override:""Automated Build - Source Control Solution"" /noprompt", folder, tfsDomain, tfsUsername, tfsPassword);
            // All pending changes under the parent folder go in as one checkin, and /override
            // gives the policy-override reason.
            Trace.WriteLine("TFS Checkin: " + tfExePath + " " + HideSecrets(args));
            ExecuteSubProcess(tfExePath, "tf.exe", args);


            #endregion

            
            //clean up
            Directory.Delete(workingFolder, true);

            // Reached only when no step threw; otherwise the working folder stays until the next
            // CreateWorkingFolder clears it.
            Trace.WriteLine(@"Completed SourceControlSolution - " + DateTime.Now.ToString("dd / MMM / yyyy HH:mm:ss"));
        }

        /// <summary>
        /// Returns an empty list when the extract produced no Other\Solution.xml, which turns the
        /// deletion steps into no-ops.
        /// </summary>
        private static List<CrmSolutionAnalyser.Target> GetFilesForDeletion()
        {
            string crmSolutionXml = folder + @"Other\Solution.xml";
            if (File.Exists(crmSolutionXml))
            {
                CrmSolutionAnalyser analyser = new CrmSolutionAnalyser(crmSolutionXml);
                return analyser.IdentifyDeletions(folder);
            }

            return new List<CrmSolutionAnalyser.Target>();
        }

        /// <summary>
        /// Removes any leftover working folder with everything in it, then creates it again empty.
        /// </summary>
        private static void CreateWorkingFolder()
        {
            if (Directory.Exists(workingFolder))
            {
                Directory.Delete(workingFolder, true);
            }

            Directory.CreateDirectory(workingFolder);
        }

        /// <summary>
        /// Returns the first path that Directory.GetFiles reports, or an empty string when the
        /// folder has no files. Since GetFiles has no set order, this depends on the folder holding
        /// only the exported zip.
        /// </summary>
        private static string GetExportedFileName()
        {
            string filePath = "";
            string[] files = Directory.GetFiles(workingFolder);
            foreach (string file in files)
            {
                filePath = file;
                break;
            }
            return filePath;
        }


        /// <summary>
        /// Applies the same tool checks as ValidateSourceControlSolutionArgs, minus tf.exe, and
        /// adds a required CrmUrl. Credentials are optional here because the import passes them
        /// only when a username is given.
        /// </summary>
        private static void ValidateBuildDeploySolutionArgs()
        {
            if (string.IsNullOrEmpty(solutionName))
            {
                throw new ArgumentNullException("SolutionName", "Solution Name is a mandatory parameter.");
            }
            
            if (string.IsNullOrEmpty(solutionManagerExePath))
            {
                throw new ArgumentNullException("SolutionManager", "Solution Manager exe path is a mandatory parameter.");
            }
            if (!solutionManagerExePath.ToLower().EndsWith(@"solutionmanager.exe"))
            {
                solutionManagerExePath += @"SolutionManager.exe";
            }
            if (!File.Exists(solutionManagerExePath))
            {
                throw new ArgumentException(@"Solution Manager executable path is invalid - " + solutionManagerExePath);
            }

            if (string.IsNullOrEmpty(solutionPackagerExePath))
            {
                throw new ArgumentNullException("SolutionPackager", "Solution Packager exe path is a mandatory parameter.");
            }
            if (!solutionPackagerExePath.ToLower().EndsWith(@"solutionpackager.exe"))
            {
                solutionPackagerExePath += @"SolutionPackager.exe";
            }
            if (!File.Exists(solutionPackagerExePath))
            {
                throw new ArgumentException(@"Solution Packager executable path is invalid - " + solutionPackagerExePath);
            }

            if (string.IsNullOrEmpty(folder))
            {
                throw new ArgumentNullException("Folder", "Folder is a mandatory parameter.");
            }

            if (string.IsNullOrEmpty(crmUrl))
            {
                throw new ArgumentNullException("CrmUrl", "CrmUrl is a mandatory parameter.");
            }

        }

        /// <summary>
        /// Packs the solution folder into an unmanaged zip in the working folder, then imports it
        /// into CRM, activating SDK steps and workflows and publishing all.
        /// </summary>
        private static void BuildDeploySolution()
        {
            Trace.WriteLine(@"Starting BuildDeploySolution...." + DateTime.Now.ToString("dd / MMM / yyyy HH:mm:ss"));
            // Refuses to run on two machines identified by name, compared case-insensitively,
            // before any validation or file work takes place.
            if (Environment.MachineName.ToLower() == "vmw004" || Environment.MachineName.ToLower() == "vmwhotfix")
            {
                throw new ArgumentOutOfRangeException("Server", "Build Deploy Solution is not valid on the master development servers.");
            }

            ValidateBuildDeploySolutionArgs();
            CreateWorkingFolder();

            #region Pack solution

            // For example, working folder C:\Src\Sol\..\Temp\ and solution name Sales give
            // C:\Src\Sol\..\Temp\Sales.zip.
            string temporarySolutionPath = workingFolder + solutionName + ".zip";
            //package solution
            string args = string.Format(@" /a:Pack /zipfile:""{0}"" /folder:""{1}"" /packagetype:Unmanaged /allowDelete:No /clobber /nologo", temporarySolutionPath, folder.Substring(0, folder.Length - 1));
            Trace.WriteLine(string.Format("Packaging solution file: {0}", temporarySolutionPath));
            Trace.WriteLine(solutionPackagerExePath + " " + args);
            ExecuteSubProcess(solutionPackagerExePath, @"SolutionPackager.exe", args);

            #endregion

            #region Import solution

            // The import runs only if packing produced the zip; otherwise the method still cleans
            // up and traces completion.
            if (File.Exists(temporarySolutionPath))
            {             

                args = string.Format(@"Import /Path:""{0}"" /SolutionName:{1} /ActivateSDKSteps /ActivateWorkflows /PublishAll /Timeout:1200 /Url:""{2}"" /NoPrompt /NoLogo"
                    , temporarySolutionPath, solutionName, crmUrl);
                // Without a username, no domain, username or password options are passed to the
                // tool.
                if (!string.IsNullOrEmpty(crmUsername))
                {
                    args += string.Format(@" /Domain:""{0}"" /Username:""{1}"" /Password:""{2}""", crmDomain, crmUsername, crmPassword);
                }

                Trace.WriteLine(@"Importing solution:" + solutionManagerExePath + " " + HideSecrets(args));
                ExecuteSubProcess(solutionManagerExePath, @"SolutionManager.exe", args);
            }

            #endregion



            //clean up
            Directory.Delete(workingFolder, true);

            Trace.WriteLine(@"Completed BuildDeploySolution - " + DateTime.Now.ToString("dd / MMM / yyyy HH:mm:ss"));

        }

        /// <summary>
        /// Requires the web resource path as well as the CRM settings. tf.exe is not checked here
        /// because SourceControlSolution has already validated it before it calls
        /// DeployWebResources.
        /// </summary>
        private static void ValidateDeployWebResourcesArgs()
        {
            if (string.IsNullOrEmpty(solutionName))
            {
                throw new ArgumentNullException("SolutionName", "Solution Name is a mandatory parameter.");
            }

            if (string.IsNullOrEmpty(solutionManagerExePath))
            {
                throw new ArgumentNullException("SolutionManager", "Solution Manager exe path is a mandatory parameter.");
            }
            if (!solutionManagerExePath.ToLower().EndsWith(@"solutionmanager.exe"))
            {
                solutionManagerExePath += @"SolutionManager.exe";
            }
            if (!File.Exists(solutionManagerExePath))
            {
                throw new ArgumentException(@"Solution Manager executable path is invalid - " + solutionManagerExePath);
            }

            if (string.IsNullOrEmpty(folder))
            {
                throw new ArgumentNullException("Folder", "Folder is a mandatory parameter.");
            }

            if (string.IsNullOrEmpty(crmUrl))
            {
                throw new ArgumentNullException("CrmUrl", "CrmUrl is a mandatory parameter.");
            }

            if (string.IsNullOrEmpty(deployWebResourcesPath))
            {
                throw new ArgumentNullException("DeployWebResources", "DeployWebResources is a mandatory parameter.");
            }

        }

        /// <summary>
        /// Gets latest for the web resource directory, then has SolutionManager import the files
        /// into the named solution and publish. It uses the tf.exe path as already normalised by
        /// ValidateSourceControlSolutionArgs.
        /// </summary>
        private static void DeployWebResources()
        {
            Trace.WriteLine("Starting DeployWebResources...." + DateTime.Now.ToString("dd / MMM / yyyy HH:mm:ss"));

            ValidateDeployWebResourcesArgs();


            #region get latest

            // Unlike the solution folder, this path is used exactly as given, with no handling of
            // a trailing separator.
            string args = string.Format(@" get ""{0}"" /recursive /login:""{1}\{2}"",""{3}"" /noprompt", deployWebResourcesPath, tfsDomain, tfsUsername, tfsPassword);
            Trace.WriteLine(@"TFS Get Latest: " + tfExePath + " " + HideSecrets(args));
            ExecuteSubProcess(tfExePath, "tf.exe", args);

            #endregion

            #region Deploy web resources

            args = string.Format(@"ImportWebResources /Directory:""{0}""  /SolutionName:""{1}"" /PublishAll /url:""{2}"" /Timeout:1200  /Nologo /Noprompt"
                , deployWebResourcesPath, solutionName, crmUrl);
            if (!string.IsNullOrEmpty(crmUsername))
            {
                args += string.Format(@" /Domain:""{0}"" /Username:""{1}"" /Password:""{2}""", crmDomain, crmUsername, crmPassword);
            }
            
            Trace.WriteLine(@"Deploying web resources:" + solutionManagerExePath + " " + HideSecrets(args));
            ExecuteSubProcess(solutionManagerExePath, @"SolutionManager.exe", args);


            #endregion

            Trace.WriteLine(@"Completed DeployWebResources - " + DateTime.Now.ToString("dd / MMM / yyyy HH:mm:ss"));
        }

        /// <summary>
        /// Replaces every occurrence of either password with asterisks, so /Password:"abc" is
        /// traced as /Password:"********". Null text is returned unchanged. Empty passwords are
        /// skipped because String.Replace rejects an empty search string.
        /// </summary>
        private static string HideSecrets(string text)
        {
            if (text == null)
            {
                return text;
            }
            if (!string.IsNullOrEmpty(crmPassword))
            {
                text = text.Replace(crmPassword, "********");
            }
            if (!string.IsNullOrEmpty(tfsPassword))
            {
                text = text.Replace(tfsPassword, "********");
            }
            return text;
        }

        /// <summary>
        /// Runs a tool with its own folder as the current directory and streams its standard output
        /// into Trace line by line. It blocks until the tool exits, then restores the previous
        /// current directory. The exit code is not read, so a tool that fails does not stop the
        /// caller.
        /// </summary>
        private static void ExecuteSubProcess(string exePath, string exeName, string args)
        {            

            string currentDir = Environment.CurrentDirectory;
            // The folder comes from removing the exe name from the lower-cased path, so
            // C:\Tools\TF.exe becomes c:\tools\.
            Environment.CurrentDirectory = exePath.ToLower().Replace(exeName.ToLower(), "");
            
            Process proc = new Process();
            proc.StartInfo.FileName = exePath;
            proc.StartInfo.Arguments = args;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.OutputDataReceived += new DataReceivedEventHandler(DisplaySubProcessOutput);

            proc.Start();
            // Asynchronous reading can begin only after Start. WaitForExit with no timeout then
            // also waits until the redirected output has been fully read.
            proc.BeginOutputReadLine();
            proc.WaitForExit();
            
            proc.Close();

            Environment.CurrentDirectory = currentDir;
        }

        /// <summary>
        /// Called once for each output line; Data is null when the stream closes, which writes an
        /// empty trace line.
        /// </summary>
        private static void DisplaySubProcessOutput(object sender, DataReceivedEventArgs e)
        {
            Trace.WriteLine(e.Data);
        }

        /// <summary>
        /// Prints the banner unless a /nologo switch is present.
        /// </summary>
        private static void DisplayBanner()
        {
            if (!switches.Any(c => c.Item1 == "Nologo".ToLower()))
            {
                Trace.WriteLine("-------------------------------------------------------------------------------");
                Trace.WriteLine("XRM APPLICATION LIFECYCLE MANAGEMENT :: Dynamics CRM 2011 :: " + DateTime.Now.ToString("dd / MMM / yyyy HH:mm:ss"));
                Trace.WriteLine("-------------------------------------------------------------------------------");
            }
        }

        /// <summary>
        /// ReadMe.txt is resolved against the current directory; if the file is missing, the
        /// exception reaches Main and is reported there.
        /// </summary>
        private static void DisplayUsage()
        {
            //  Console Arguments:
            Trace.Write(File.ReadAllText("ReadMe.txt"));
        }

        /// <summary>
        /// Writes both the message and the stack trace to every trace listener, including the log
        /// file when one is set up.
        /// </summary>
        private static void DisplayError(Exception ex)
        {
            Trace.WriteLine("");
            Trace.WriteLine("-- ERROR --");
            Trace.WriteLine("-------------------------------------------------------------------------------");
            Trace.WriteLine(ex.Message);
            Trace.WriteLine(ex.StackTrace);
            Trace.WriteLine("-------------------------------------------------------------------------------");
        }

        /// <summary>
        /// Replaces the default trace listeners with console output and, when /Log is given, a text
        /// file as well. A {yyyyMMdd} placeholder in the log path becomes today's date in that
        /// digit format, so a new file starts each day. AutoFlush pushes every line out at once, so
        /// the log is complete even after an error.
        /// </summary>
        private static void SetUpLogging()
        {
            Trace.Listeners.Clear();

            // Passing false sends output to standard output rather than standard error.
            ConsoleTraceListener consoleListener = new ConsoleTraceListener(false);
            consoleListener.TraceOutputOptions = TraceOptions.DateTime;
            Trace.Listeners.Add(consoleListener);

            if (switches.Any(c => c.Item1 == "Log".ToLower()))
            {
                string logFile = switches.FirstOrDefault(c => c.Item1 == "Log".ToLower()).Item2;

                logFile = logFile.Replace("{yyyyMMdd}", DateTime.Now.ToString("yyyyMMdd"));

                TextWriterTraceListener textListener = new TextWriterTraceListener(logFile);
                textListener.Name = "TextLogger";
                textListener.TraceOutputOptions = TraceOptions.DateTime | TraceOptions.ThreadId;
                Trace.Listeners.Add(textListener);
            }


            Trace.AutoFlush = true;
        }
    }
}
