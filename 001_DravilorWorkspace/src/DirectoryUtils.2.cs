using System;
using System.Collections.Generic;
using System.IO;

namespace Dravilor.Workspace
{
    public static class DirectoryUtils
    {
        public static void CopyDirectory(string sourceDir, string destDir, bool overwrite)
        {
            // Check if the source directory exists
            if (sourceDir == null) throw new ArgumentNullException("sourceDir");
            if (destDir == null) throw new ArgumentNullException("destDir");

            var sdi = new DirectoryInfo(sourceDir);
            if (!sdi.Exists)
            {
                throw new DirectoryNotFoundException("Source directory not found: " + sdi.FullName);
            }

            // Create the destination directory
            Directory.CreateDirectory(destDir);

            // Get the files in the source directory and copy to the destination directory
            foreach (FileInfo fi in sdi.GetFiles())
            {
                string destFilePath = Path.Combine(destDir, fi.Name);
                fi.CopyTo(destFilePath, overwrite);
            }

            // Get the subdirectories and call the CopyDirectory() method recursively
            foreach (DirectoryInfo diSourceSubDir in sdi.GetDirectories())
            {
                string nextTargetSubDir = Path.Combine(destDir, diSourceSubDir.Name);
                CopyDirectory(diSourceSubDir.FullName, nextTargetSubDir, overwrite);
            }
        }
    }
}
