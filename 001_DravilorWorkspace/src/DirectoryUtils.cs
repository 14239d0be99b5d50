/*
 * Copies a directory tree: first the files of the current folder, then each subfolder through a
 * recursive call with the matching destination path. The destination folder is created at every
 * level, even when the source folder is empty.
 */
using System;
using System.IO;

namespace Dravilor.Workspace
{
    public static class DirectoryUtils
    {
        public static void CopyDirectory(string sourceDir, string destDir, bool overwrite)
        {
            if (sourceDir == null) throw new ArgumentNullException(nameof(sourceDir));
            if (destDir == null) throw new ArgumentNullException(nameof(destDir));

            var dir = new DirectoryInfo(sourceDir);
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);
            }

            // Ensure destination exists
            Directory.CreateDirectory(destDir);

            // Copy files in the current directory
            var files = dir.GetFiles();
            foreach (var file in files)
            {
                string targetFilePath = Path.Combine(destDir, file.Name);
                // With overwrite false, an existing target file makes CopyTo throw and stops the
                // copy part-way, leaving the files already copied in place.
                file.CopyTo(targetFilePath, overwrite);
            }

            // Copy subdirectories (recursively)
            var subDirs = dir.GetDirectories();
            foreach (var subDir in subDirs)
            {
                string newDestDir = Path.Combine(destDir, subDir.Name);
                CopyDirectory(subDir.FullName, newDestDir, overwrite);
            }
        }
    }
}
