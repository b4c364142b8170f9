/*
 * Compares an unpacked solution folder tree with its solution manifest XML and lists the component
 * folders and files that the manifest no longer names as root components. The manifest is loaded
 * on first read of SolutionXml, and that same load builds the namespace manager passed to every
 * query. IdentifyDeletions walks each top-level component directory and works out a name for each
 * sub-folder or file. It looks that name up as a schemaName or id, and every miss becomes a
 * Target. ExtractNameFromDataXml supplies the name when it lives inside a data XML file rather
 * than in the path.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Xrm.AlmFramework.Console
{
    public class CrmSolutionAnalyser
    {
        private string solutionFilePath;
        private XmlNamespaceManager nsmgr;

        /// <summary>
        /// Cached manifest; it stays null until SolutionXml is first read, which calls Load.
        /// </summary>
        private XmlDocument _solutionXml;

        public CrmSolutionAnalyser(string filePath)
        {
            solutionFilePath = filePath;
        }

        public XmlDocument SolutionXml
        {
            get
            {
                if (_solutionXml == null)
                {
                    Load();
                }
                return _solutionXml;
            }
        }


        private void Load()
        {
            _solutionXml = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched
            // during loading.
            _solutionXml.XmlResolver = null;
            _solutionXml.Load(solutionFilePath);
            // nsmgr is only created here, so it stays null until SolutionXml has been read at
            // least once.
            nsmgr = new XmlNamespaceManager(_solutionXml.NameTable);
            nsmgr.AddNamespace("ns", "http://www.w3.org/2001/XMLSchema-instance");
        }


        /// <summary>
        /// Takes the root of the unpacked solution. Top-level folders named Other, Roles or
        /// Templates are skipped, compared case-insensitively. Sub-folders with no matching root
        /// component become Folder targets, and unmatched files become File targets together with
        /// their companion data files.
        /// </summary>
        public List<Target> IdentifyDeletions(string path)
        {
            List<Target> targets = new List<Target>();

            foreach (string dir in System.IO.Directory.GetDirectories(path))
            {
                if (System.IO.Path.GetFileNameWithoutExtension(dir).ToLower() != "Other".ToLower()
                        && System.IO.Path.GetFileNameWithoutExtension(dir).ToLower() != "Roles".ToLower()
                        && System.IO.Path.GetFileNameWithoutExtension(dir).ToLower() != "Templates".ToLower())
                {
                    // Each sub-folder is treated as one component. PluginAssemblies folders take
                    // their name from the FullName attribute of the first *.data.xml file inside
                    // them.
                    foreach (string subDir in System.IO.Directory.GetDirectories(dir))
                    {
                        string elementName = "";

                        if (System.IO.Path.GetFileNameWithoutExtension(dir).ToLower() == "PluginAssemblies".ToLower())
                        {
                            foreach (string file in System.IO.Directory.GetFiles(subDir, "*.data.xml"))
                            {
                                elementName = ExtractNameFromDataXml(file, "PluginAssembly", "FullName");
                                break;
                            }
                        }
                        else
                        {
                            // The folder name is lowercased, and XPath equality is case-sensitive,
                            // so it only matches manifest values written in lower case.
                            elementName = System.IO.Path.GetFileNameWithoutExtension(subDir).ToLower();
                        }

                        // A component is kept if its name matches either the schemaName or the id
                        // attribute of any root component.
                        if (SolutionXml.SelectSingleNode("//ImportExportXml/SolutionManifest/RootComponents/RootComponent[@schemaName='" + elementName + "']", nsmgr) == null
                            && SolutionXml.SelectSingleNode("//ImportExportXml/SolutionManifest/RootComponents/RootComponent[@id='" + elementName + "']", nsmgr) == null)
                        {
                            targets.Add(new Target(Target.TargetType.Folder, subDir));
                        }
                    }

                    foreach (string file in System.IO.Directory.GetFiles(dir))
                    {
                        string elementName;
                        // In Workflows, only .data.xml files are examined, and the name is their
                        // WorkflowId attribute.
                        if (System.IO.Path.GetFileNameWithoutExtension(dir).ToLower() == "Workflows".ToLower())
                        {
                            if (file.EndsWith(".data.xml"))
                            {
                                elementName = ExtractNameFromDataXml(file, "Workflow", "WorkflowId");

                                if (SolutionXml.SelectSingleNode("//ImportExportXml/SolutionManifest/RootComponents/RootComponent[@schemaName='" + elementName + "']", nsmgr) == null
                                    && SolutionXml.SelectSingleNode("//ImportExportXml/SolutionManifest/RootComponents/RootComponent[@id='" + elementName + "']", nsmgr) == null)
                                {
                                    targets.Add(new Target(Target.TargetType.File, file));

                                    // The companion is the same path with ".data.xml" removed, for
                                    // example "Flow-1.xaml.data.xml" gives "Flow-1.xaml".
                                    string workflowFile = file.Replace(".data.xml", "");
                                    if (System.IO.File.Exists(workflowFile))
                                    {
                                        targets.Add(new Target(Target.TargetType.File, workflowFile));
                                    }
                                }
                            }
                        }
                        else if (System.IO.Path.GetFileNameWithoutExtension(dir).ToLower() == "WebResources".ToLower())
                        {
                            if (!file.EndsWith(".data.xml"))
                            {
                                // The file name as it stands is the schema name, for example
                                // "new_config.xml".
                                elementName = System.IO.Path.GetFileName(file);

                                // Web resources only count as present when the matching root
                                // component also has type 61.
                                if (SolutionXml.SelectSingleNode("//ImportExportXml/SolutionManifest/RootComponents/RootComponent[@schemaName='" + elementName + "' and @type='61']", nsmgr) == null
                                    && SolutionXml.SelectSingleNode("//ImportExportXml/SolutionManifest/RootComponents/RootComponent[@id='" + elementName + "' and @type='61']", nsmgr) == null)
                                {
                                    targets.Add(new Target(Target.TargetType.File, file));

                                    // The companion is the file's path plus ".data.xml", for
                                    // example "x\form.xml" gives "x\form.xml.data.xml".
                                    string fileData = file + ".data.xml";
                                    if (System.IO.File.Exists(fileData))
                                    {
                                        targets.Add(new Target(Target.TargetType.File, fileData));
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (!file.EndsWith(".data.xml"))
                            {
                                // In other folders the name is the file name without ".xml", for
                                // example "new_entity.xml" gives "new_entity".
                                elementName = System.IO.Path.GetFileName(file).Replace(".xml", "");

                                if (SolutionXml.SelectSingleNode("//ImportExportXml/SolutionManifest/RootComponents/RootComponent[@schemaName='" + elementName + "']", nsmgr) == null
                                    && SolutionXml.SelectSingleNode("//ImportExportXml/SolutionManifest/RootComponents/RootComponent[@id='" + elementName + "']", nsmgr) == null)
                                {
                                    targets.Add(new Target(Target.TargetType.File, file));

                                    // The companion data file sits in the same folder, for example
                                    // "new_entity.data.xml".
                                    string fileData = System.IO.Path.GetDirectoryName(file) + "\\" + elementName + ".data.xml";
                                    if (System.IO.File.Exists(fileData))
                                    {
                                        targets.Add(new Target(Target.TargetType.File, fileData));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return targets;
        }


        /// <summary>
        /// Loads the file and takes the first element named nodeName anywhere in it, then returns
        /// the named attribute's value. If no such element or attribute exists, the dereference
        /// throws a NullReferenceException.
        /// </summary>
        public string ExtractNameFromDataXml(string file, string nodeName, string attributeName)
        {
            XmlDocument dataXml = new XmlDocument();
            dataXml.XmlResolver = null;
            dataXml.Load(file);
            XmlNode node = dataXml.SelectSingleNode("//" + nodeName);

            return node.Attributes[attributeName].Value;
        }


        /// <summary>
        /// Pairs a path with whether it is a file or a folder. VisualStudioProject.Remove uses the
        /// type to decide whether to drop one Content entry or every Folder and Content entry under
        /// that path.
        /// </summary>
        public class Target
        {
            public enum TargetType { File, Folder };

            public string Path;
            public TargetType Type;

            public Target(TargetType type, string path)
            {
                Type = type;
                Path = path;
            }
        }
    }
}
