using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DordaLix.Helpers
{
    public static class Directories
    {
        /// <summary>
        /// ExceptThisFolders lists top-level folder names, each with a comma on both sides, e.g.
        /// ",bin,obj,". A name without those commas is never excluded.
        /// </summary>
        public static void Copy(string sourceDirName, string destDirName, bool copySubDirs,string ExceptThisFolders="")
        {

            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            DirectoryInfo[] dirs = null;

            if (ExceptThisFolders != "")
                dirs = dir.GetDirectories().Where(a => !ExceptThisFolders.Contains("," + a.Name + ",")).ToArray();
            else
                dirs = dir.GetDirectories();

            // Recreate the crruntime directory; otherwise create the destination if it doesn't exist.
            if (Path.GetFileName(destDirName).ToLower() == "crruntime")
            {
                if (Directory.Exists(destDirName)) Directory.Delete(destDirName, true);
                Directory.CreateDirectory(destDirName);
            }
            else if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }


            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // With overwrite off, a file that already exists at the destination throws
                // IOException, so copying into a folder that already holds those files fails on
                // the first clash.
                file.CopyTo(temppath, false);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    Copy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
    }
}
