using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;

namespace Garvanex.Crm.SolutionManager
{
    internal partial class Program
    {
        /// <summary>
        /// Each entry is (lower-cased switch name, value); the value is empty for a switch given
        /// without a colon. Duplicates are kept, and lookups take the first match.
        /// </summary>
        private static List<Tuple<string, string>> switches;
        private static List<string> arguments;

        private static void Main(string[] args)
        {
            try
            {
                ProcessArguments(args);
                SetUpLogging();
                DisplayBanner();

                //Determine the operation to perform
                foreach (var argument in arguments)
                {
                    switch (argument)
                    {
                        case "?":
                            DisplayUsage();
                            break;
                        case "Export":
                            ExportSolution();
                            break;
                        case "Import":
                            ImportSolution();
                            break;
                        case "UpdateSolution":
                            UpdateSolution();
                            break;
                        case "ImportWebResources":
                            ImportWebResources();
                            break;
                        case "RemoveDeletedEntities":
                            RemoveDeletedEntities();
                            break;
                        case "RemoveDeletedAttributes":
                            RemoveDeletedAttributes();
                            break;
                        default:
                            // Words that are not operation names are ignored, and several
                            // operations on one command line run in the order given.
                            continue;
                    }
                }
            }
            catch (Exception ex)
            {
                DisplayError(ex);

                // Errors are reported and logged, not rethrown; the exit code tells scripts that
                // the run failed.
                Common.LogException(ex);
                Environment.ExitCode = 1;
            }

            //Only pause for a keypress if running in Visual Studio
            if (!switches.Any(c => c.Item1 == "noprompt".ToLower()) && Debugger.IsAttached)
            {
                Console.WriteLine("Press any key to continue...");
                Console.ReadKey();
            }
        }

        private static string ConnectionUsername;

        private static void ExportSolution()
        {
            //Get the current organization instance
            IOrganizationService service = GetOrganisationService();

            //Attempt to get parameters from the command line
            string solutionName = switches.FirstOrDefault(c => c.Item1 == "solutionname").Item2;
            // Switch names are stored lower-cased, so every lookup must compare against a
            // lower-case literal; "solutionname" and "managed" already are, the rest call ToLower
            // for that reason.
            bool managed = switches.Any(c => c.Item1 == "managed");
            bool exportAutoNumberSettings = switches.Any(c => c.Item1 == "exportAutoNumberSettings".ToLower());
            bool exportCalendarSettings = switches.Any(c => c.Item1 == "exportCalendarSettings".ToLower());
            bool exportCustomizationSettings = switches.Any(c => c.Item1 == "exportCustomizationSettings".ToLower());
            bool exportEmailTrackingSettings = switches.Any(c => c.Item1 == "exportEmailTrackingSettings".ToLower());
            bool exportGeneralSettings = switches.Any(c => c.Item1 == "exportGeneralSettings".ToLower());
            bool exportIsvConfig = switches.Any(c => c.Item1 == "exportIsvConfig".ToLower());
            bool exportMarketingSettings = switches.Any(c => c.Item1 == "exportMarketingSettings".ToLower());
            bool exportOutlookSynchronizationSettings = switches.Any(c => c.Item1 == "exportOutlookSynchronizationSettings".ToLower());
            bool exportRelationshipRoles = switches.Any(c => c.Item1 == "exportRelationshipRoles".ToLower());

            //Increment the version number of the solution if requested
            if (switches.Any(c => c.Item1 == "IncrementVersion".ToLower()))
            {
                Trace.Write(string.Format("Incrementing version of solution {0}", solutionName));

                string version = "";

                // Long service calls run on a worker thread so the main thread can animate the
                // console while waiting. An exception thrown inside the thread is kept by Catching
                // and thrown again after Join, so Main's handler reports it.
                Thread thread = new Thread(Catching(() =>
                {
                    version = XrmSolutionManager.IncrementSolutionVersion(service, solutionName);
                }));
                thread.Start();

                //Display a progress bar until the thread completes
                DisplayProgressBar();
                // Each DisplayTimer call sleeps about two seconds, so completion is noticed up to
                // two seconds late. With NoLogo it returns at once and this loop spins on the CPU
                // until the thread ends.
                while (thread.IsAlive)
                {
                    DisplayTimer();
                }

                Trace.WriteLine("Done!");

                // The thread is already finished here; Join also makes sure the value written by
                // the worker is visible before it is read.
                thread.Join();
                RethrowWorkerError();

                Trace.WriteLine(string.Format("Solution Version updated to {0}", version));
            }

            //Publish all customisations prior to export
            if (switches.Any(c => c.Item1 == "PublishAll".ToLower()))
            {
                PublishCustomisations(service);
            }

            //Export the solution using the CRM Service
            Trace.Write(string.Format("Exporting Solution {0}", solutionName));

            byte[] exportedSolution = null;

            var exportThread = new Thread(Catching(() =>
            {
                exportedSolution = XrmSolutionManager.ExportSolution(service, solutionName, managed, exportAutoNumberSettings, exportCalendarSettings, exportCustomizationSettings, exportEmailTrackingSettings, exportGeneralSettings, exportIsvConfig, exportMarketingSettings, exportOutlookSynchronizationSettings, exportRelationshipRoles);
            }));
            exportThread.Start();

            //Display a progress bar until the thread completes
            DisplayProgressBar();
            while (exportThread.IsAlive)
            {
                DisplayTimer();
            }

            Trace.WriteLine("Done!");

            exportThread.Join();
            RethrowWorkerError();

            //Write the file to the file system
            var filePath = switches.Any(c => c.Item1 == "OutputPath".ToLower()) ? switches.FirstOrDefault(c => c.Item1 == "OutputPath".ToLower()).Item2 : "";
            // An empty OutputPath writes the file to the current directory; otherwise a backslash
            // is added if one is missing.
            if (filePath.Length > 0 && !filePath.EndsWith("\\"))
                filePath += "\\";
            filePath += XrmSolutionManager.GetSolutionFileName(service, solutionName);
            System.IO.File.WriteAllBytes(filePath, exportedSolution);

            Trace.WriteLine(string.Format("Solution file saved to {0}", filePath));
        }

        private static void ImportSolution()
        {
            //Attempt to get parameters from the command line
            string solutionPath = switches.FirstOrDefault(c => c.Item1 == "Path".ToLower()).Item2;
            if (!System.IO.File.Exists(solutionPath)) throw new ArgumentException(string.Format("The specified solution file ({0}) can not be found.", solutionPath));
            bool overwriteUnmanagedCustomizations = switches.Any(c => c.Item1 == "OverwriteUnmanagedCustomizations".ToLower());
            // ActivateAll turns on both workflow activation here and SDK step activation further
            // down.
            bool activateWorkflows = switches.Any(c => c.Item1 == "ActivateWorkflows".ToLower() || c.Item1 == "ActivateAll".ToLower());

            //Get the current organization instance
            IOrganizationService service = GetOrganisationService();

            //Get the current user to assign the workflows to
            Trace.Write("Assigning all workflows to the executing user");

            // The workflows are assigned to the system user whose domain name equals
            // ConnectionUsername, so that field must be set by GetOrganisationService before this
            // line runs.
            var user = XrmProvider.RetrieveEntity(service, "systemuser", new[] { "systemuserid" }, "domainname", ConnectionUsername, new List<ConditionOperator> { ConditionOperator.Equal });

            Thread assignWorkflowsThread = new Thread(Catching(() =>
            {
                //Assign all workflows to the user that the import will be done as
                XrmWorkflowManager.AssignAllWorkflows(service, user.ToEntityReference());
            }));
            assignWorkflowsThread.Start();

            //Display a progress bar until the thread completes
            DisplayProgressBar();
            while (assignWorkflowsThread.IsAlive)
            {
                DisplayTimer();
            }

            Trace.WriteLine("Done!");

            assignWorkflowsThread.Join();
            RethrowWorkerError();

            //Upload the solution to the Dynamics CRM import queue
            Trace.Write(string.Format("Importing Solution {0}", solutionPath));

            byte[] solutionZip = System.IO.File.ReadAllBytes(solutionPath);

            Thread importThread = new Thread(Catching(() =>
            {
                XrmSolutionManager.ImportSolution(service, solutionZip, overwriteUnmanagedCustomizations, activateWorkflows);
            }));
            importThread.Start();

            //Display a progress bar until the thread completes
            DisplayProgressBar();
            while (importThread.IsAlive)
            {
                DisplayTimer();
            }

            Trace.WriteLine("Done!");

            importThread.Join();
            RethrowWorkerError();

            //Activate all processing steps if asked to
            if (switches.Any(c => c.Item1 == "ActivateSDKSteps".ToLower() || c.Item1 == "ActivateAll".ToLower()))
            {
                Trace.Write("Activating all sdk processing steps");

                Thread sdkStepsThread = new Thread(Catching(() =>
                {
                    XrmPluginManager.ActivateSdkMessageProcessingSteps(service);
                }));
                sdkStepsThread.Start();

                //Display a progress bar until the thread completes
                DisplayProgressBar();
                while (sdkStepsThread.IsAlive)
                {
                    DisplayTimer();
                }

                Trace.WriteLine("Done!");

                sdkStepsThread.Join();
                RethrowWorkerError();
            }

            //Publish all customisations if asked
            if (switches.Any(c => c.Item1 == "PublishAll".ToLower()))
            {
                PublishCustomisations(service);
            }
        }

        private static void UpdateSolution()
        {
            //Get the current organization instance
            IOrganizationService service = GetOrganisationService();

            //Increment the version number of the solution if requested
            if (switches.Any(c => c.Item1 == "IncrementVersion".ToLower()))
            {
                string solutionName = switches.FirstOrDefault(c => c.Item1 == "solutionname").Item2;

                Trace.Write(string.Format("Incrementing version of solution {0}", solutionName));

                string version = "";

                Thread thread = new Thread(Catching(() =>
                {
                    version = XrmSolutionManager.IncrementSolutionVersion(service, solutionName);
                }));
                thread.Start();

                //Display a progress bar until the thread completes
                DisplayProgressBar();
                while (thread.IsAlive)
                {
                    DisplayTimer();
                }

                Trace.WriteLine("Done!");

                thread.Join();
                RethrowWorkerError();

                Trace.WriteLine(string.Format("Solution {1} Version updated to {0}", version, solutionName));
            }
        }

        private static void ImportWebResources()
        {
            //Attempt to get parameters from the command line
            string root = switches.FirstOrDefault(c => c.Item1 == "directory".ToLower()).Item2;
            string solutionName = switches.FirstOrDefault(c => c.Item1 == "solutionname".ToLower()).Item2;

            //Get the current organization instance
            IOrganizationService service = GetOrganisationService();

            //Import the web resources using the CRM Service
            Trace.Write(string.Format("Importing web resources for solution {0}", solutionName));

            Thread thread = new Thread(Catching(() =>
            {
                ImportWebResourcesRecursive(service, solutionName, root);
            }));
            thread.Start();

            //Display a progress bar until the thread completes
            DisplayProgressBar();
            while (thread.IsAlive)
            {
                DisplayTimer();
            }

            Trace.WriteLine("Done!");

            thread.Join();
            RethrowWorkerError();

            //Publish all customisations
            PublishCustomisations(service);
        }

        private static void ImportWebResourcesRecursive(IOrganizationService service, string solutionName, string parentDirectory)
        {
            //Import all the directories in the current directory
            foreach (var directory in Directory.GetDirectories(parentDirectory))
                ImportWebResourcesRecursive(service, solutionName, directory);

            //Import each file found in the folder
            foreach (var file in Directory.GetFiles(parentDirectory))
            {
                // The resource name is the whole file name, so a script and a page that share a
                // base name upload as two resources.
                string fileName = Path.GetFileName(file);
                // The web resource type is taken from the name of the folder holding the file, so
                // files must sit in a folder named after a key of WebResourceTypeOptionSet. A file
                // directly in the root folder, or in a folder with an unknown name, gets the
                // default value of the dictionary's value type.
                string typeName = Path.GetFileName(parentDirectory);
                var typeValue = XrmWebResourceManager.WebResourceTypeOptionSet.FirstOrDefault(c => c.Key == typeName).Value;

                XrmWebResourceManager.UploadWebResource(service, solutionName, fileName, typeValue, file, null, null);
            }
        }

        private static void RemoveDeletedEntities()
        {
            //Get the current organization instance
            var service = GetOrganisationService();

            //Attempt to get parameters from the command line
            var preview = switches.Any(c => c.Item1 == "Preview".ToLower());
            var entityMatchPattern = "";
            if (switches.Any(c => c.Item1 == "EntityMatchPattern".ToLower()))
                entityMatchPattern = switches.FirstOrDefault(c => c.Item1 == "EntityMatchPattern".ToLower()).Item2;
            else
                entityMatchPattern = "(^DELETE\\b|^DELETE)";

            //Retrieve a list of all entities
            var failedEntities = new List<string>();
            var regEx = new Regex(entityMatchPattern);
            var allEntities = XrmEntityManager.GetAllEntities(service);
            // Entities whose display name has no label in the user's language are skipped rather
            // than failing on a null label.
            foreach (var e in allEntities.Where(c => c.DisplayName.UserLocalizedLabel != null && regEx.IsMatch(c.DisplayName.UserLocalizedLabel.Label)))
            {
                try
                {
                    if (preview)
                    {
                        Trace.WriteLine(string.Format("Entity {0} - {1} would be deleted by this operation.", e.SchemaName, e.DisplayName.UserLocalizedLabel.Label));
                    }
                    else
                    {
                        XrmEntityManager.DeleteEntity(service, e.SchemaName);

                        Trace.WriteLine(string.Format("Entity deleted {0} - {1}", e.SchemaName, e.DisplayName.UserLocalizedLabel.Label));
                    }
                }
                catch (Exception)
                {
                    Trace.WriteLine(string.Format("Unable to delete entity {0} - {1}", e.SchemaName, e.DisplayName.UserLocalizedLabel.Label));
                    failedEntities.Add(string.Format("{0} - {1}", e.SchemaName, e.DisplayName.UserLocalizedLabel.Label));
                }
            }

            //List all the entities that could not be removed
            if (failedEntities.Count > 0)
            {
                Trace.WriteLine("Unable to delete the following entities:");
                foreach (var e in failedEntities)
                {
                    Trace.WriteLine(e);
                }
            }
        }

        private static void RemoveDeletedAttributes()
        {
            //Get the current organization instance
            var service = GetOrganisationService();

            //Attempt to get parameters from the command line
            var preview = switches.Any(c => c.Item1 == "Preview".ToLower());
            var attributeMatchPattern = "";
            if (switches.Any(c => c.Item1 == "AttributeMatchPattern".ToLower()))
                attributeMatchPattern = switches.FirstOrDefault(c => c.Item1 == "AttributeMatchPattern".ToLower()).Item2;
            else
                attributeMatchPattern = "(^DELETE\\b|^DELETE)";

            if (switches.Any(c => c.Item1 == "Entity".ToLower()))
            {
                var entity = switches.FirstOrDefault(c => c.Item1 == "Entity".ToLower()).Item2;

                RemoveDeletedAttributesForEntity(service, entity, attributeMatchPattern, preview);
            }
            else
            {
                var allEntities = XrmEntityManager.GetAllEntities(service);

                foreach (var e in allEntities)
                {
                    RemoveDeletedAttributesForEntity(service, e.LogicalName, attributeMatchPattern, preview);
                }
            }

            //We should publish all customisations once done to make sure the entities are up to date
            PublishCustomisations(service);
        }

        private static void RemoveDeletedAttributesForEntity(IOrganizationService service, string entity, string attributeMatchPattern, bool preview)
        {
            //Retrieve a list of all attributes for this entity
            var failedAttributes = new List<string>();
            var allAttributes = XrmEntityManager.GetAllAttributes(service, entity);
            var regEx = new Regex(attributeMatchPattern);
            // As with entities, attributes without a user-localized label are never matched and
            // never deleted.
            foreach (var a in allAttributes.Where(c => c.DisplayName.UserLocalizedLabel != null && regEx.IsMatch(c.DisplayName.UserLocalizedLabel.Label)))
            {
                try
                {
                    if (preview)
                    {
                        Trace.WriteLine(string.Format("{0}.{1} - {2} would be deleted by this operation.", entity, a.SchemaName, a.DisplayName.UserLocalizedLabel.Label));
                    }
                    else
                    {
                        XrmEntityManager.DeleteAttribute(service, entity, a.SchemaName);

                        Trace.WriteLine(string.Format("Deleted attribute {0}.{1} - {2}", entity, a.SchemaName, a.DisplayName.UserLocalizedLabel.Label));
                    }
                }
                catch (Exception)
                {
                    Trace.WriteLine(string.Format("Unable to delete attribute {0}.{1} - {2}", entity, a.SchemaName, a.DisplayName.UserLocalizedLabel.Label));
                    failedAttributes.Add(string.Format("{0}.{1} - {2}", entity, a.SchemaName, a.DisplayName.UserLocalizedLabel.Label));
                }
            }

            //List all the attributes that could not be removed
            if (failedAttributes.Count > 0)
            {
                Trace.WriteLine("Unable to delete the following fields:");
                foreach (var a in failedAttributes)
                {
                    Trace.WriteLine(a);
                }
            }
        }

        private static void PublishCustomisations(IOrganizationService service)
        {
            Trace.Write("Publishing all customisations");

            Thread publishThread = new Thread(Catching(() =>
            {
                XrmSolutionManager.PublishAllCustomisations(service);
            }));
            publishThread.Start();

            //Display a progress bar until the thread completes
            DisplayProgressBar();
            while (publishThread.IsAlive)
            {
                DisplayTimer();
            }

            Trace.WriteLine("Done!");

            publishThread.Join();
            RethrowWorkerError();
        }

        private static void ProcessArguments(string[] args)
        {
            switches = new List<Tuple<string, string>>();
            arguments = new List<string>();

            // With no arguments at all, the usage text is shown.
            if (args.Length == 0)
            {
                arguments.Add("?");
                return;
            }

            //Process each command line parameter
            foreach (string arg in args)
            {
                //Look for a switch first
                if (arg.StartsWith("\\") || arg.StartsWith("/") || arg.StartsWith("-"))
                {
                    //Look for a value
                    if (arg.Contains(":"))
                    {
                        var index = arg.IndexOf(":");
                        // Splits at the first colon only, so a value may itself contain colons
                        // (for example a drive path such as /Path:C:\out\a.zip keeps
                        // "C:\out\a.zip"). The name is lower-cased but the value is not, and every
                        // double quote is stripped from the value.
                        switches.Add(new Tuple<string, string>(arg.Substring(1, index - 1).ToLower(), arg.Substring(index + 1).Replace("\"", "")));
                    }
                    else
                    {
                        switches.Add(new Tuple<string, string>(arg.Substring(1).ToLower(), string.Empty));
                    }
                }
                else
                {
                    arguments.Add(arg);
                }
            }
        }

        private static void DisplayBanner()
        {
            //Check whether to display the banner or not
            if (switches.Any(c => c.Item1 == "NoLogo".ToLower()))
                return;

            Trace.WriteLine("-------------------------------------------------------------------------------");
            Trace.WriteLine("GARVANEX SOLUTION MANAGER :: Dynamics CRM 2011");
            Trace.WriteLine("-------------------------------------------------------------------------------");
        }

        private static void DisplayTimer()
        {
            if (switches.Any(c => c.Item1 == "NoLogo".ToLower()))
                return;

            // Draws a spinner in place: each character is written and then erased with a
            // backspace. The final "--" takes two cells, so two backspaces and two spaces clear
            // it. One full cycle takes about two seconds.
            Trace.Write("\\");
            Thread.Sleep(500);
            Trace.Write("\b");
            Trace.Write("|");
            Thread.Sleep(500);
            Trace.Write("\b");
            Trace.Write("/");
            Thread.Sleep(500);
            Trace.Write("\b");
            Trace.Write("--");
            Thread.Sleep(500);
            Trace.Write("\b\b");
            Trace.Write("  ");
            Trace.Write("\b\b");
        }

        private static void DisplayProgressBar()
        {
            for (int i = 0; i < 10; i++)
            {
                Trace.Write(".");
                Thread.Sleep(500);
            }
            Trace.Write(" ");
        }

        private static void DisplayUsage()
        {
            // ReadMe.txt is read relative to the current working directory, not the executable's
            // folder.
            Trace.Write(File.ReadAllText("ReadMe.txt"));
        }

        public static void ClearCurrentConsoleLine()
        {
            int currentLine = Console.CursorTop;
            Console.SetCursorPosition(0, Console.CursorTop);
            for (int i = 0; i < Console.WindowWidth; i++)
                Trace.Write(" ");
            Console.SetCursorPosition(0, currentLine);
        }

        /// <summary>
        /// The exception that a worker thread's body threw, kept for the main thread.
        /// </summary>
        private static Exception workerError;

        /// <summary>
        /// Wraps a worker thread's body so that an exception it throws is kept for
        /// RethrowWorkerError instead of being unhandled on that thread, which ends the process.
        /// </summary>
        private static ThreadStart Catching(ThreadStart work)
        {
            return () =>
            {
                try
                {
                    work();
                }
                catch (Exception ex)
                {
                    workerError = ex;
                }
            };
        }

        /// <summary>
        /// Called after Join: throws on the main thread what the worker threw, if anything.
        /// </summary>
        private static void RethrowWorkerError()
        {
            Exception error = workerError;
            workerError = null;
            if (error != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        private static void DisplayError(Exception ex)
        {
            Trace.WriteLine("");
            Trace.WriteLine("-- ERROR --");
            Trace.WriteLine("-------------------------------------------------------------------------------");
            Trace.WriteLine(ex.Message);
            Trace.WriteLine(ex.StackTrace);
            Trace.WriteLine("-------------------------------------------------------------------------------");
        }

        private static void SetUpLogging()
        {
            // Removes the default listeners so output goes only to the console and, if asked for,
            // the log file.
            Trace.Listeners.Clear();

            // A false argument sends console output to standard output instead of standard error.
            TextWriterTraceListener writer = new ConsoleTraceListener(false);
            writer.TraceOutputOptions = TraceOptions.DateTime;
            Trace.Listeners.Add(writer);

            //Check if the log switch has been informed
            if (switches.Any(c => c.Item1 == "Log".ToLower()))
            {
                string logfile = switches.FirstOrDefault(c => c.Item1 == "Log".ToLower()).Item2;
                //Replace placeholders
                logfile = logfile.Replace("{yyyyMMdd}", DateTime.Now.ToString("yyyyMMdd"));
                TextWriterTraceListener tracer = new TextWriterTraceListener(logfile);
                tracer.Name = "TextLogger";
                tracer.TraceOutputOptions = TraceOptions.DateTime | TraceOptions.ThreadId;
                Trace.Listeners.Add(tracer);
            }

            // Flushing after every write keeps the log complete even when the process ends without
            // disposing the listeners.
            Trace.AutoFlush = true;
        }
    }
}
