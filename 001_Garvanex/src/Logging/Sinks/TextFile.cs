/*
 * Appends each formatted entry to a text file whose path comes from the configured path, filled in
 * from the entry's context. A static mutex keeps writers in this process from working on the file
 * at the same time. Before each write the file is rolled over: while it is bigger than MaxSize
 * megabytes, the path moves to a name with a higher "__n" number, and that name is stored in the
 * configuration for later writes. Any error is caught so the mutex can be released, then thrown
 * again to the caller.
 */
using System;
using System.IO;
using System.Threading;

using Garvanex.Common;
using Garvanex.Logging.Entries;

namespace Garvanex.Logging.Sinks
{
    public class TextFile : Sink
    {
        /// <summary>
        /// Shared by every TextFile sink in the process; it is unnamed, so other processes are not
        /// blocked.
        /// </summary>
        private static Mutex mx = new Mutex();
        public Garvanex.Logging.Sinks.Configuration.TextFile Config;

        public TextFile(Garvanex.Logging.Sinks.Configuration.TextFile config) { this.Config = config; }

        public override void Write(Garvanex.Logging.Entries.Entry entry)
        {
            
            FilePath fPath = new FilePath(this.ParseContext(entry.Context, Config.File.Path));
            Exception exception = null;

            mx.WaitOne();
            try
            {
                if (!Directory.Exists(fPath.Directory))
                {
                    Directory.CreateDirectory(fPath.Directory);
                }

                // This runs before the file is opened so that the write goes to the rolled-over
                // path.
                manageLogFile(fPath, Config.MaxSize);

                FileStream stream = new FileStream(fPath.Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                StreamWriter writer = new StreamWriter(stream);
                try
                {
                    // OpenOrCreate starts at the beginning of the file, so the writer seeks to the
                    // end to append instead of overwriting.
                    writer.BaseStream.Seek(0, SeekOrigin.End);
                    writer.WriteLine(Config.Formatter.WriteFull(entry));
                    writer.Flush();
                }
                finally
                {
                    writer.Close();
                    writer = null; stream = null;
                }
            }
            catch (Exception ex)
            {
                exception = ex;
            }
            finally
            {
                mx.ReleaseMutex();
            }
            if (exception != null)
            {
                // The exception is thrown again only after ReleaseMutex, so a failed write does
                // not leave the mutex held.
                throw exception;
            }
        }

        #region Manage Log Files

        private void manageLogFile(FilePath logFile, decimal maxSize)
        {
            // A negative MaxSize turns rollover off.
            if (maxSize > -1)
            {
                while (logFileSizeExceeded(logFile, maxSize))
                {
                    incrementLogFile(logFile);
                }
            }
        }

        private bool logFileSizeExceeded(FilePath logFile, decimal maxSize)
        {
            if (File.Exists(logFile.Path))
            {
                FileInfo info = new FileInfo(logFile.Path);

                // MaxSize is in megabytes: 2 allows up to 2,097,152 bytes. With a MaxSize of 0,
                // any file that is not empty is rolled over.
                if (info.Length > maxSize * 1048576)
                {
                    return true;
                }
                else // max file size not reached, no change to logfile
                {
                    return false;
                }
            }
            else // Log file does not exist, no change to logfile.
            {
                return false;
            }
        }

        private void incrementLogFile(FilePath logFile)
        {
            int seed = getNextSeed(logFile);
            applySeedToFile(logFile, seed);
            // The new name is also written into the configured path, so later entries start from
            // the new file and not the full one.
            applySeedToFile(Config.File, seed);
        }

        private int getNextSeed(FilePath logFile)
        {
            string name = logFile.Name.Replace(logFile.Extension, "");
            int seed;
            // "app__3" gives 4. A name with no "__", or one where the text after it is not a
            // number, gives 1.
            if (name.IndexOf("__") > -1 && int.TryParse(name.Substring(name.IndexOf("__") + 2), out seed))
            {
                seed++;
            }
            else
            {
                seed = 1;
            }
            return seed;
        }

        private void applySeedToFile(FilePath logFile, int seed)
        {
            string name = logFile.Name.Replace(logFile.Extension, "");
            string coreName = name;
            if (name.IndexOf("__") > -1)
            {
                coreName = name.Substring(0, name.IndexOf("__"));
            }
            // The part before the first "__" is kept and the number is replaced, so "app__3.log"
            // becomes "app__4.log" rather than "app__3__4.log".
            logFile.Path = logFile.Directory + @"\" + coreName + "__" + seed.ToString() + logFile.Extension;
        }

        #endregion
    }
}
