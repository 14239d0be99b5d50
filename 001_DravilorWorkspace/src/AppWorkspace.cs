/*
 * Represents a workspace whose files live in an App_Data folder named after its ID; its members
 * and groups are stored as comma-joined strings. All file access goes through GetFullPath, which
 * resolves a relative path under that folder and refuses any result that leaves it.
 * GetDirectoryContent lists one folder for display. It hides thumbnail files and .data side
 * folders, and adds each side folder's size to its .exap or .exmip file. SearchDirectoryFiles
 * lists only the files with the chosen extensions.
 */
using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace;

public class AppWorkspace : EntityBase
{
    public AppWorkspace() : base()
    {
    }

    public string Name { get; set; } = string.Empty;
    public string Users { get; set; } = string.Empty;
    public string Groups { get; set; } = string.Empty;

    /// <summary>
    /// Splitting an empty Groups string yields one empty entry rather than an empty array; GetUsers
    /// behaves the same way.
    /// </summary>
    public string[] GetGroups() => this.Groups.Split(',');

    public void SetGroups(IEnumerable<string> value) => this.Groups = string.Join(',', value);

    public string[] GetUsers() => this.Users.Split(',');

    public void SetUsers(IEnumerable<string> value) => this.Users = string.Join(',', value);

    /// <summary>
    /// Null or empty gives the workspace root; anything else is treated as a name under the root
    /// and checked by the two-argument overload.
    /// </summary>
    public string GetFullPath(string relPath)
    {
        if (string.IsNullOrEmpty(relPath))
        {
            return Path.Combine(AppInit.AppDataPath, ID);
        }
        return GetFullPath(string.Empty, relPath);
    }

    /// <summary>
    /// The full path of name in the folder relPath, kept inside the workspace folder.
    /// </summary>
    public string GetFullPath(string relPath, string name)
    {
        // Both paths are normalised first, so '..' segments are resolved before the prefix check.
        // The separator is appended so that a sibling folder such as abc2 beside abc does not pass
        // as inside abc. For example, relPath "docs" with name "../../x" resolves above the root
        // and throws. The root itself is allowed, and the comparison is ordinal, so case
        // differences count.
        var root = Path.GetFullPath(GetFullPath(string.Empty));
        var path = Path.GetFullPath(Path.Combine(root, relPath ?? string.Empty, name));
        if (path != root && !path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("The path leads out of the workspace.");
        }
        return path;
    }

    public void CreateDirectory(string relPath)
    {
        Directory.CreateDirectory(GetFullPath(relPath));
    }

    public DirectoryContent GetDirectoryContent(string relPath)
    {
        var fullPath = GetFullPath(relPath);
        var result = new DirectoryContent();

        // A null relPath still lists the root through GetFullPath, and Dir is reported as an empty
        // string.
        result.Dir = relPath;
        if (result.Dir == null)
        {
            result.Dir = "";
        }

        // Keyed case-insensitively, so a folder named Scan.EXAP.data still matches the file
        // scan.exap plus ".data".
        var exDataSizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var directory in Directory.GetDirectories(fullPath, "*", SearchOption.TopDirectoryOnly))
        {
            var directoryName = Path.GetFileName(directory);

            if (directoryName.EndsWith(".exap.data", StringComparison.OrdinalIgnoreCase) || directoryName.EndsWith(".exmip.data", StringComparison.OrdinalIgnoreCase))
            {
                // Only the side folder's top-level files are summed; nested subfolders are not
                // counted.
                exDataSizes[directoryName] = Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly).Sum(mediaFile => new FileInfo(mediaFile).Length);
            }
            else
            {
                result.Directories.Add(directoryName);
            }
        }

        foreach (var file in Directory.GetFiles(fullPath, "*", SearchOption.TopDirectoryOnly))
        {
            var extension = Path.GetExtension(file).ToLower().TrimStart('.');
            if (extension == "xwsthumb")
            {
                continue;
            }

            var df = new DirectoryFile();
            var fi = new FileInfo(file);

            df.Name = fi.Name;
            df.Size = fi.Length;

            if (extension == "exap" || extension == "exmip")
            {
                // For example, a 100-byte scan.exap with a scan.exap.data folder holding files of
                // 50 and 70 bytes is reported as 220 bytes.
                if (exDataSizes.TryGetValue(fi.Name + ".data", out var dataSize))
                {
                    df.Size += dataSize;
                }
            }

            df.LastWriteTime = fi.LastWriteTime;

            result.Files.Add(df);
        }

        result.Directories.Sort((a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
        result.Files.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        return result;
    }

    public List<DirectoryFile> SearchDirectoryFiles(string relPath, params string[] extensions)
    {
        var result = new List<DirectoryFile>();

        var fullPath = GetFullPath(relPath);

        foreach (var file in Directory.GetFiles(fullPath, "*.*", SearchOption.TopDirectoryOnly))
        {
            // Extensions are compared lowercased and without the dot, so callers must pass "png",
            // not ".png" or "PNG". No files are hidden here and no .data sizes are added.
            var extension = Path.GetExtension(file).ToLower().Trim('.');

            if (extensions.Contains(extension))
            {
                var df = new DirectoryFile();
                var fi = new FileInfo(file);

                df.Name = fi.Name;
                df.Size = fi.Length;
                df.LastWriteTime = fi.LastWriteTime;

                result.Add(df);
            }
        }

        result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        return result;
    }
}

[Serializable]
public class DirectoryContent
{
    public string Dir { get; set; } = string.Empty;

    public List<string> Directories { get; set; } = new List<string>();

    public List<DirectoryFile> Files { get; set; } = new List<DirectoryFile>();
}

[Serializable]
public class DirectoryFile
{
    public string Name { get; set; } = string.Empty;

    public long Size { get; set; }
    public DateTime LastWriteTime { get; set; }
}
