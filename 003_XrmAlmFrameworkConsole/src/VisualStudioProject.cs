using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;

namespace Xrm.AlmFramework.Console
{
    /// <summary>
    /// Edits the Content and Folder items of an MSBuild project file in memory; changes reach disk
    /// only through Save.
    /// </summary>
    public class VisualStudioProject
    {
        private string filePath;

        private string _directory;
        private string _fileName;
        private XmlDocument _content;

        private XmlNamespaceManager nsmgr;


        public VisualStudioProject(string filePath)
        {
            this.filePath = filePath;
            _directory = System.IO.Path.GetDirectoryName(filePath);
            _fileName = System.IO.Path.GetFileName(filePath);
        }


        public string Directory 
        {
            get
            {
                return _directory;
            }
        }

        public string FileName
        {
            get
            {
                return _fileName;
            }
        }

        public XmlDocument Content
        {
            get
            {
                if (_content == null)
                {
                    Load();
                }
                return _content;
            }
        }


        private void Load()
        {
            _content = new XmlDocument();
            _content.XmlResolver = null;
            _content.Load(filePath);

            nsmgr = new XmlNamespaceManager(_content.NameTable);
            // Existing project items live in the MSBuild namespace, so every query addresses them
            // through this prefix.
            nsmgr.AddNamespace("ns", "http://schemas.microsoft.com/developer/msbuild/2003");
        }


        /// <summary>
        /// Adds the folder, its files and, recursively, all subfolders; items already listed are
        /// not added twice.
        /// </summary>
        public void AddFiles(string directoryPath)
        {
            AddFolder(GetRelativePath(directoryPath));

            foreach (string file in System.IO.Directory.GetFiles(directoryPath))
            {
                AddFile(GetRelativePath(file));
            }
            foreach (string dir in System.IO.Directory.GetDirectories(directoryPath))
            {
                AddFiles(dir);
            }
        }


        /// <summary>
        /// Removes project entries for the targets; a missing entry is ignored.
        /// </summary>
        public void Remove(List<CrmSolutionAnalyser.Target> targets)
        {
            // Items added in this session carry an empty xmlns; dropping it and reloading, as Save
            // does, puts them into the MSBuild namespace, so the queries below find them too.
            this.Content.LoadXml(Content.OuterXml.Replace("xmlns=\"\"", ""));

            foreach (CrmSolutionAnalyser.Target target in targets)
            {
                if (target.Type == CrmSolutionAnalyser.Target.TargetType.File)
                {
                    if (Content.SelectSingleNode("//ns:Project/ns:ItemGroup/ns:Content[@Include=" + XPathLiteral(GetRelativePath(target.Path)) + "]", nsmgr) != null)
                    {
                        XmlNode node = Content.SelectSingleNode("//ns:Project/ns:ItemGroup/ns:Content[@Include=" + XPathLiteral(GetRelativePath(target.Path)) + "]", nsmgr);
                        node.ParentNode.RemoveChild(node);
                    }
                }
                else
                {
                    // Folder targets remove the folder itself and every entry under it (its path
                    // followed by a backslash), but not similarly named siblings. The matches are
                    // listed first, so removing them does not cut the selection short.
                    foreach (XmlNode node in Content.SelectNodes("//ns:Project/ns:ItemGroup/ns:Folder[@Include=" + XPathLiteral(GetRelativePath(target.Path)) + " or starts-with(@Include, " + XPathLiteral(GetRelativePath(target.Path) + "\\") + ")]", nsmgr).Cast<XmlNode>().ToList())
                    {
                        node.ParentNode.RemoveChild(node);
                    }
                    foreach (XmlNode node in Content.SelectNodes("//ns:Project/ns:ItemGroup/ns:Content[@Include=" + XPathLiteral(GetRelativePath(target.Path)) + " or starts-with(@Include, " + XPathLiteral(GetRelativePath(target.Path) + "\\") + ")]", nsmgr).Cast<XmlNode>().ToList())
                    {
                        node.ParentNode.RemoveChild(node);
                    }
                }
            }
        }


        private string GetRelativePath(string path)
        {
            // Every occurrence of the project directory is removed, not just a leading one. The rest
            // takes the project's own form: '/' separators (as Mono gives them) become
            // backslashes, and a doubled separator becomes one.
            string returnValue = path.Replace(Directory, "").Replace('/', '\\').Replace("\\\\", "\\");
            if (returnValue.EndsWith("\\"))
            {
                // Drops one trailing backslash, for example "Web\" gives "Web".
                returnValue = returnValue.LastIndexOf("\\") > -1 ? returnValue.Substring(0, returnValue.LastIndexOf("\\")) : returnValue;
            }
            // Drops one leading backslash so the path is relative to the project, for example
            // "\Web\a.js" gives "Web\a.js".
            returnValue = returnValue.IndexOf("\\") == 0 ? returnValue.Substring(1) : returnValue;

            return returnValue;
        }


        /// <summary>
        /// The value as an XPath string literal: in apostrophes, or in quotes when it holds an
        /// apostrophe (a file name holds no quote).
        /// </summary>
        private static string XPathLiteral(string value)
        {
            return value.Contains("'") ? "\"" + value + "\"" : "'" + value + "'";
        }


        private void AddFolder(string relativeFolderPath)
        {
            XmlNode rootNode = GetRootFolderNode();

            XmlNode folderNode = Content.SelectSingleNode("//ns:Project/ns:ItemGroup/ns:Folder[@Include=" + XPathLiteral(relativeFolderPath) + "]", nsmgr);
            if (folderNode == null)
            {
                XmlDocumentFragment fragment = Content.CreateDocumentFragment();
                // The empty xmlns is written so the new element is not placed in the MSBuild
                // namespace; Remove and Save strip it again.
                fragment.InnerXml = "<Folder Include='" + SecurityElement.Escape(relativeFolderPath) + "' xmlns=''/>";
                rootNode.AppendChild(fragment);
            }
        }


        private void AddFile(string relativepath)
        {
            XmlNode rootNode = GetRootContentNode();

            XmlNode contentNode = Content.SelectSingleNode("//ns:Project/ns:ItemGroup/ns:Content[@Include=" + XPathLiteral(relativepath) + "]", nsmgr);
            if (contentNode == null)
            {
                XmlDocumentFragment fragment = Content.CreateDocumentFragment();
                fragment.InnerXml = "<Content Include='" + SecurityElement.Escape(relativepath) + "' xmlns=''><SubType>Content</SubType></Content>";
                rootNode.AppendChild(fragment);
            }
        }


        /// <summary>
        /// Returns the first ItemGroup that holds Folder items, also one appended earlier in this
        /// session, or appends a new empty one to the project.
        /// </summary>
        private XmlNode GetRootFolderNode()
        {
            if (Content.SelectSingleNode("//ns:Project/ns:ItemGroup[ns:Folder] | //ns:Project/ItemGroup[Folder]", nsmgr) == null)
            {
                XmlNode projectNode = Content.SelectSingleNode("//ns:Project", nsmgr);

                // The manager's default namespace is empty, so the new ItemGroup is created in no
                // namespace.
                XmlNode newFolderNode = Content.CreateNode(XmlNodeType.Element, "ItemGroup", nsmgr.DefaultNamespace);
                projectNode.AppendChild(newFolderNode);
                return newFolderNode;
            }
            else
            {
                return Content.SelectSingleNode("//ns:Project/ns:ItemGroup[ns:Folder] | //ns:Project/ItemGroup[Folder]", nsmgr);
            }
        }


        private XmlNode GetRootContentNode()
        {
            if (Content.SelectSingleNode("//ns:Project/ns:ItemGroup[ns:Content]", nsmgr) == null)
            {
                // Also looks for un-namespaced groups, such as one appended earlier in this
                // session before Remove or Save.
                if (Content.SelectSingleNode("//ns:Project/ItemGroup[Content]", nsmgr) == null)
                {
                    XmlNode projectNode = Content.SelectSingleNode("//ns:Project", nsmgr);

                    XmlNode newContentNode = Content.CreateNode(XmlNodeType.Element, "ItemGroup", nsmgr.DefaultNamespace);
                    projectNode.AppendChild(newContentNode);
                    return newContentNode;
                }
                else
                {
                    return Content.SelectSingleNode("//ns:Project/ItemGroup[Content]", nsmgr);
                }
                
            }
            else
            {
                return Content.SelectSingleNode("//ns:Project/ns:ItemGroup[ns:Content]", nsmgr);
            }
        }


        public void Save()
        {
            // Removing the empty xmlns declarations and reloading puts new elements into the
            // MSBuild namespace of the root, so the saved file is uniform.
            this.Content.LoadXml(Content.OuterXml.Replace("xmlns=\"\"", ""));

            Content.Save(filePath);
        }
    }
}
