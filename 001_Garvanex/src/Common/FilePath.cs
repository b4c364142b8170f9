using System;
using System.IO;

namespace Garvanex.Common
{
    public class FilePath
    {

        #region member vars

        private string _path = "";

        #endregion

        #region ctor, dctor

        public FilePath()
        {
        }

        public FilePath(string path)
        {
            Path = path;
        }

        #endregion

        #region properties

        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }
        public string Extension
        {
            get
            {
                return System.IO.Path.GetExtension(_path);
            }
        }

        public string Name { get { return System.IO.Path.GetFileName(_path); } }
        /// <summary>
        /// Always ends in a backslash so file names can be appended directly; a bare file name is
        /// taken in the current folder.
        /// </summary>
        public string Directory { get { return System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_path)) + "\\"; } }

        /// <summary>
        /// True for a drive path such as C:\x; UNC paths count as not local.
        /// </summary>
        public bool IsLocal { get { if (_path.IndexOf(@":\") > -1) { return true; } else { return false; } } }
        #endregion
    }
}
