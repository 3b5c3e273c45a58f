using System;
using System.IO;

namespace UPScom.Lib.Helpers;
    public static class Filesystem
    {
        /// <summary>
        /// Returns true/false whether a file exists on the filesystem or not.
        /// </summary>
        /// <returns><c>true</c>, if the specified file's path exists, <c>false</c> otherwise.</returns>
        /// <param name="filepath">File path.</param>
        public static Boolean Exists(string filepath) => File.Exists(filepath);

        /// <summary>
        /// Returns the content of the file/path specified by <paramref name="filepath"/>.
        /// </summary>
        /// <returns>The contents of the path/file specified by the variable.</returns>
        /// <param name="filepath">Filepath.</param>
        public static String cat(string filepath)
        {
            // A missing path returns an empty string, the same as an empty file. A read error is
            // not caught here.
            if (Filesystem.Exists (filepath)) {
                return File.ReadAllText(filepath);
            }
            
            return string.Empty;
        }

        /// <summary>
        /// Copies a source files to the destination
        /// </summary>
        /// <param name="source">The path to the source file</param>
        /// <param name="destination">The path to the destination</param>
        /// <returns>-1 if source doesn't exist, -2 if destination already exist, -3 on exception, 0 on success</returns>
        public static Int32 cp(string source, string destination)
        {
            try
            {
                if (!Filesystem.Exists (source))
                    return -1;

                // Copy never overwrites, so an existing destination gets its own -2 here instead
                // of an exception. If the file appears after this check, File.Copy throws and the
                // result is -3.
                if (Filesystem.Exists (destination))
                    return -2;

                File.Copy(source, destination);
                    
                return 0;
            }
            catch (Exception)
            {
                // Every exception, such as a denied access or a bad path, becomes -3.
                return -3;
            }
        }
    }
