/*
 * Serves a user's file workspace over HTTP. Select checks membership and stores the workspace ID
 * in the session; every other action proceeds only when the requested id equals that value, then
 * maps dir and name to disk through the workspace. Markdown, CSV tables, letters and scans get
 * their own view, edit and export actions. Audio (.exap) and MIDI (.exmip) projects are a JSON
 * file plus a sibling "<name>.data" media folder, edited under a ProjectLocks lease whose token
 * the browser returns in the X-Project-Lock header. Project files are replaced through a .tmp file
 * moved over the target, and whole projects travel as zip archives.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json;
using Markdig;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Dravilor.Workspace.Models;
using Dravilor.Workspace.Services;

namespace Dravilor.Workspace.Controllers;

/// <summary>
/// Every action except Select repeats the same guard: the workspace must exist and the session's
/// WorkspaceID must equal the requested id. Only Select writes that session value, and only after
/// its membership check, so a user who edits the id in a URL gets a 404 or a redirect instead of
/// another workspace's files. Failed guards in page actions redirect or return 404; the JSON and
/// upload actions return NotFound.
/// </summary>
[LoginRequired]
public class WorkspaceController : Controller
{
    /// <summary>
    /// Shared lease table for open projects. Its paths are the full project file paths built by
    /// GetAudioProjectPath and GetMidiProjectPath, so every Acquire, Holds, Run, Release and
    /// IsLocked call must pass a path built the same way, or the lease is never found.
    /// </summary>
    private readonly ProjectLocks projectLocks;
    /// <summary>
    /// Upper bound for the declared uncompressed size of project.json inside an imported archive:
    /// 16 × 1024 × 1024 = 16,777,216 bytes.
    /// </summary>
    private const long MaximumProjectJsonSize = 16L * 1024 * 1024;
    /// <summary>
    /// Upper bound for the sum of declared uncompressed sizes of all archive entries: 4 × 1024³ =
    /// 4,294,967,296 bytes. The sum is long and computed with checked arithmetic, so a crafted size
    /// cannot wrap around below this limit.
    /// </summary>
    private const long MaximumProjectArchiveSize = 4L * 1024 * 1024 * 1024;
    /// <summary>
    /// Entry limit for imported archives: project.json and the "data/" folder entry, plus up to
    /// 10000 media files, the same count IsValidAudioProject allows for sources.
    /// </summary>
    private const int MaximumProjectArchiveEntries = 2 + 10000;

    public WorkspaceController(ProjectLocks projectLocks)
    {
        this.projectLocks = projectLocks;
    }
    /// <summary>
    /// Entry point into a workspace. Access is granted when the user is listed directly or shares
    /// at least one group with the workspace. An unknown id and a refused user both land back on
    /// the workspace list, so the response does not reveal whether the id exists.
    /// </summary>
    public IActionResult Select(string id, string dir)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if(workspace == null)
            return RedirectToAction(nameof(AppController.Workspaces), "App");
        string userID = SessionManagement.GetUserID(HttpContext);
        string[] groups = SessionManagement.GetUserGroups(HttpContext);
        if( !workspace.GetUsers().Contains(userID) &&
            !workspace.GetGroups().Any(g => groups.Contains(g)))
            return RedirectToAction(nameof(AppController.Workspaces), "App");
        // Every later action compares its id against this session value; without it they would all
        // refuse the request.
        HttpContext.Session.SetString("WorkspaceID", id);
        return RedirectToAction(nameof(Index), new { id, dir });
    }
    /// <summary>
    /// Renders the listing of one directory. The view mode falls back from the query string to the
    /// session, then to "list", and the result is written back, so a mode chosen once sticks for
    /// later visits that pass none.
    /// </summary>
    public IActionResult Index(string id, string dir, string? mode)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if(workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return RedirectToAction(nameof(AppController.Workspaces), "App");
        DirectoryContent content = workspace.GetDirectoryContent(dir);
        if(string.IsNullOrEmpty(mode))
        {
            mode = HttpContext.Session.GetString("viewMode");
            if(string.IsNullOrEmpty(mode))
                mode = "list";
        }
        HttpContext.Session.SetString("viewMode", mode);
        ViewData["id"] = workspace.ID;
        ViewData["name"] = workspace.Name;
        ViewData["mode"] = mode;
        return View(content);
    }
    /// <summary>
    /// Saves one uploaded file. .exap and .exmip uploads are treated as project archives and
    /// unpacked into a project file plus its media folder. Any other upload is written straight to
    /// disk, overwriting an existing file of that name. An optional thumbnail goes next to it for
    /// Thumb to serve.
    /// </summary>
    public async Task<IActionResult> Upload(string id, string dir, string name, string? lastModified, IFormFile file, IFormFile? thumb)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        // An empty dir uses the one-argument GetFullPath, so uploads to the workspace root get no
        // empty path segment.
        string path = string.IsNullOrEmpty(dir) ? workspace.GetFullPath(name) : workspace.GetFullPath(dir, name);
        string extension = Path.GetExtension(name).ToLowerInvariant();
        try
        {
            if (extension == ".exap" || extension == ".exmip")
            {
                await ImportProjectArchive(file, path, extension);
            }
            else
            {
                string parentPath = Path.GetDirectoryName(path)!;
                // Creates missing parent folders, so an upload may target a directory path that
                // does not exist yet.
                Directory.CreateDirectory(parentPath);
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    await file.CopyToAsync(stream);
                }
                if (thumb != null)
                {
                    // ChangeExtension replaces the file's own extension, so "photo.jpg" gets its
                    // thumbnail at "photo.xwsthumb". Two files that differ only by extension
                    // therefore share one thumbnail path.
                    string thumbPath = Path.ChangeExtension(path, "xwsthumb");
                    using (var stream = new FileStream(thumbPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    {
                        await thumb.CopyToAsync(stream);
                    }
                }
            }
            // The client sends the original modification time as Unix milliseconds. A missing or
            // non-numeric value is ignored and the file keeps the time it was written. For an
            // archive import, path is the project file, so that file receives the timestamp.
            if (!string.IsNullOrEmpty(lastModified) && long.TryParse(lastModified, out var milliseconds))
                System.IO.File.SetLastWriteTime(path, DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime);
            AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "upload", name);
            return Ok();
        }
        catch (InvalidDataException exception)
        {
            return BadRequest(exception.Message);
        }
        catch (JsonException)
        {
            return BadRequest("The project.json file is invalid.");
        }
        catch (IOException exception) when(System.IO.File.Exists(path) || System.IO.Directory.Exists(path + ".data"))
        {
            return Conflict(exception.Message);
        }
    }
    /// <summary>
    /// Sends a file or folder to the browser. A project file is packed into a zip with its media so
    /// it can be uploaded again through Upload. A directory is zipped whole. Both zips are
    /// temporary files handed to DeleteOnCompleteFileStreamResult together with their path.
    /// </summary>
    public IActionResult Download(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string path = workspace.GetFullPath(dir, name);
        string ext = Path.GetExtension(name).ToLowerInvariant();
        if(System.IO.File.Exists(path) && (ext == ".exap" || ext == ".exmip"))
        {
            string archivePath = CreateProjectArchive(path);
            var archiveStream = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            // The download keeps the project's own name (for example "song.exap") even though the
            // body is a zip, because Upload recognises archives by that extension.
            return new DeleteOnCompleteFileStreamResult(archiveStream, "application/zip", archivePath)
            {
                FileDownloadName = name
            };
        }
        if(System.IO.Directory.Exists(path))
        {
            string temporaryZipPath = GetTemporaryPath(".zip");
            System.IO.Compression.ZipFile.CreateFromDirectory(path, temporaryZipPath);
            var zipStream = new FileStream(temporaryZipPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            // Folder downloads get ".zip" added, so "photos" downloads as "photos.zip".
            return new DeleteOnCompleteFileStreamResult(zipStream, "application/octet-stream", temporaryZipPath)
            {
                FileDownloadName = name + ".zip"
            };
        }
        // Plain files are streamed as-is; a missing file makes the FileStream constructor throw.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        return File(stream, "application/octet-stream", name);
    }
    /// <summary>
    /// Thumbnails may be cached by the browser and by proxies for 86,400 seconds (24 × 3600).
    /// </summary>
    [ResponseCache(Duration = 86_400, Location = ResponseCacheLocation.Any, NoStore = false)] // 1 Tag
    public IActionResult Thumb(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string path = workspace.GetFullPath(dir, name);
        path = Path.ChangeExtension(path, "xwsthumb");
        // Files without an uploaded thumbnail get the generic file icon from the app's content
        // folder. Either way the response is labelled image/jpg.
        if(!System.IO.File.Exists(path))
            path = Path.Combine(AppInit.ContentPath, "img", "file.png");
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        return File(stream, "image/jpg");
    }
    /// <summary>
    /// Creates a new item of the requested type in dir. Folders and empty .md, .txt and .table
    /// files are created as-is. Letters and projects are first checked for name clashes and then
    /// written with default content. Scans only redirect to the capture page. An unknown type
    /// creates nothing but is still logged, and the user returns to the listing.
    /// </summary>
    public IActionResult Create(string id, string dir, string name, string type)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        if (type == "dir")
        {
            var path = workspace.GetFullPath(dir, name);
            System.IO.Directory.CreateDirectory(path);
        }
        else if (type == "md")
        {
            var path = workspace.GetFullPath(dir, name + ".md");
            // WriteAllText overwrites, so creating a note whose name already exists empties the
            // existing file.
            System.IO.File.WriteAllText(path, "");
        }
        else if (type == "txt")
        {
            var path = workspace.GetFullPath(dir, name + ".txt");
            System.IO.File.WriteAllText(path, "");
        }
        else if (type == "table")
        {
            var path = workspace.GetFullPath(dir, name + ".table");
            System.IO.File.WriteAllText(path, "");
        }
        else if (type == "letter")
        {
            // Any extension the user typed is replaced, so "memo.txt" becomes "memo.letter".
            string letterName = Path.GetFileNameWithoutExtension(name) + ".letter";
            string path = workspace.GetFullPath(dir, letterName);
            if(System.IO.File.Exists(path))
                return Conflict("A letter with this name already exists.");
            WriteLetter(path, LetterDocument.CreateDefault());
            AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "create", letterName + " (letter)");
            return RedirectToAction(nameof(Letter), new { id, dir, name = letterName });
        }
        else if (type == "scan")
        {
            return RedirectToAction(nameof(Scan), new { id, dir, name = name + ".pdf" });
        }
        else if (type == "exap")
        {
            string baseName = Path.GetFileNameWithoutExtension(name);
            string projectName = baseName + ".exap";
            // Both path helpers throw ArgumentException if the built name contains directory
            // parts, so a name like "a/b" fails before anything is created.
            string path = GetAudioProjectPath(workspace, dir, projectName);
            string sourcePath = GetAudioSourceDirectory(workspace, dir, projectName);
            // The media path is checked both as a file and as a folder, because either would block
            // the folder the project needs.
            if(System.IO.File.Exists(path) || System.IO.File.Exists(sourcePath) || System.IO.Directory.Exists(sourcePath))
                return Conflict("A project or source folder with this name already exists.");
            // The media folder is created before the project file, so a project file never exists
            // without it.
            System.IO.Directory.CreateDirectory(sourcePath);
            WriteAudioProject(path, AudioProject.CreateDefault(baseName));
        }
        else if (type == "exmip")
        {
            string baseName = Path.GetFileNameWithoutExtension(name);
            string projectName = baseName + ".exmip";
            string path = GetMidiProjectPath(workspace, dir, projectName);
            if(System.IO.File.Exists(path) || System.IO.File.Exists(GetMidiMediaDirectory(workspace, dir, projectName)) || System.IO.Directory.Exists(GetMidiMediaDirectory(workspace, dir, projectName)))
                return Conflict("A project or media folder with this name already exists.");
            System.IO.Directory.CreateDirectory(GetMidiMediaDirectory(workspace, dir, projectName));
            WriteMidiProject(path, MidiProject.CreateDefault(baseName));
        }
        AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "create", name + " (" + type + ")");
        return RedirectToAction(nameof(Index), new { id, dir });
    }
    /// <summary>
    /// Routes a click in the listing to the right viewer by extension. Folders navigate into
    /// themselves and unknown types fall back to Download.
    /// </summary>
    public IActionResult Open(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string pathStr = workspace.GetFullPath(dir, name);
        if (Directory.Exists(pathStr))
            return RedirectToAction(nameof(Index), new { id, dir = (dir + "/" + name).Trim('/') });
        string ext = Extensions.GetExtension(pathStr);
        if (ext == "jpg" || ext == "png")
            return RedirectToAction(nameof(Pictures), new { id, dir, name });
        if (ext == "mp3" || ext == "wav")
            return RedirectToAction(nameof(Audio), new { id, dir, name });
        if (ext == "mp4")
            return RedirectToAction(nameof(Video), new { id, dir, name });
        if (ext == "md" || ext == "txt")
            return RedirectToAction(nameof(Markdown), new { id, dir, name });
        if (ext == "pdf")
            return RedirectToAction(nameof(Pdf), new { id, dir, name });
        if (ext == "table")
            return RedirectToAction(nameof(Table), new { id, dir, name });
        if (ext == "letter")
            return RedirectToAction(nameof(Letter), new { id, dir, name });
        if (ext == "exap")
            return RedirectToAction(nameof(Exap), new { id, dir, name });
        if (ext == "exmip")
            return RedirectToAction(nameof(Exmip), new { id, dir, name });
        return RedirectToAction(nameof(Download), new { id, dir, name });
    }
    /// <summary>
    /// Deletes a file or a whole folder. A project that is open for editing, or a folder containing
    /// one, is refused with 409. Deleting a project file also removes its "&lt;name&gt;.data" media
    /// folder.
    /// </summary>
    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult Delete(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if(workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string pathStr = workspace.GetFullPath(dir, name);
        string ext = Extensions.GetExtension(name);
        if((ext == "exap" || ext == "exmip") && projectLocks.IsLocked(pathStr))
            return Conflict("This project is currently being edited. Close it before deleting it.");
        if(Directory.Exists(pathStr) && projectLocks.IsLockedWithin(pathStr))
            return Conflict("This folder contains a project currently being edited. Close it before deleting the folder.");
        if (Directory.Exists(pathStr))
        {
            AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "delete (dir)", name);
            Directory.Delete(pathStr, true);
        }
        else
        {
            AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "delete", name);
            System.IO.File.Delete(pathStr);
            string extension = Extensions.GetExtension(name);
            // The project file is deleted before its media folder, so a failure in between leaves
            // only an orphaned media folder.
            if(extension == "exap" || extension == "exmip")
            {
                string mediaPath = extension == "exap" ? GetAudioSourceDirectory(workspace, dir, name) : GetMidiMediaDirectory(workspace, dir, name);
                if(Directory.Exists(mediaPath))
                    Directory.Delete(mediaPath, true);
            }
        }
        return RedirectToAction(nameof(Index), new { id, dir });
    }
    /// <summary>
    /// Renames a file or folder within the same directory, with the same lock checks as Delete.
    /// Projects and letters keep their extension, and a project's media folder is renamed together
    /// with its file.
    /// </summary>
    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult Rename(string id, string dir, string name, string newname)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string srcPathStr = workspace.GetFullPath(dir, name);
        string ext = Extensions.GetExtension(name);
        if((ext == "exap" || ext == "exmip") && projectLocks.IsLocked(srcPathStr))
            return Conflict("This project is currently being edited. Close it before renaming it.");
        if(Directory.Exists(srcPathStr) && projectLocks.IsLockedWithin(srcPathStr))
            return Conflict("This folder contains a project currently being edited. Close it before renaming the folder.");
        string dstPathStr = workspace.GetFullPath(dir, newname);
        if (Directory.Exists(srcPathStr))
        {
            AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "rename (dir)", name + " -> " + newname);
            Directory.Move(srcPathStr, dstPathStr);
        }
        else
        {
            AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "rename", name + " -> " + newname);
            if (ext == "exap" || ext == "exmip" || ext == "letter")
            {
                // A new name without the type's extension gets it appended, so renaming
                // "song.exap" to "demo" yields "demo.exap" and the file stays openable.
                if (Extensions.GetExtension(newname) != ext)
                    newname = newname + "." + ext;
                dstPathStr = workspace.GetFullPath(dir, newname);
                if(ext == "exap" || ext == "exmip")
                {
                    string sourceDirectory = ext == "exap" ? GetAudioSourceDirectory(workspace, dir, name) : GetMidiMediaDirectory(workspace, dir, name);
                    string destinationDirectory = ext == "exap" ? GetAudioSourceDirectory(workspace, dir, newname) : GetMidiMediaDirectory(workspace, dir, newname);
                    // The clash check runs before anything moves, so a refused rename changes
                    // nothing.
                    if(System.IO.File.Exists(dstPathStr) || System.IO.File.Exists(destinationDirectory) || Directory.Exists(destinationDirectory))
                        return Conflict("A project or media folder with this name already exists.");
                    System.IO.File.Move(srcPathStr, dstPathStr);
                    try
                    {
                        if(Directory.Exists(sourceDirectory))
                            Directory.Move(sourceDirectory, destinationDirectory);
                    }
                    catch
                    {
                        System.IO.File.Move(dstPathStr, srcPathStr);
                        throw;
                    }
                }
                else
                    System.IO.File.Move(srcPathStr, dstPathStr);
            }
            else
                System.IO.File.Move(srcPathStr, dstPathStr);
        }
        return RedirectToAction(nameof(Index), new { id, dir });
    }
    public IActionResult Pictures(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        var files = workspace.SearchDirectoryFiles(dir, "jpg", "png");
        ViewData["id"] = id;
        ViewData["dir"] = dir;
        ViewData["name"] = name;
        return View(files);
    }
    public IActionResult Audio(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        var files = workspace.SearchDirectoryFiles(dir, "mp3", "wav");
        ViewData["id"] = id;
        ViewData["dir"] = dir;
        ViewData["name"] = name;
        return View(files);
    }
    public IActionResult Video(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        ViewData["id"] = id;
        ViewData["dir"] = dir;
        ViewData["name"] = name;
        return View();
    }
    /// <summary>
    /// No caching for the editor page, since each render carries a fresh lock token that must not
    /// be reused from a cached copy.
    /// </summary>
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public IActionResult Exap(string id, string dir, string name)
    {
        return OpenProject(id, dir, name, false, null);
    }
    [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
    public IActionResult Exmip(string id, string dir, string name)
    {
        return OpenProject(id, dir, name, true, null);
    }
    /// <summary>
    /// Reopens a project that someone else holds. The token the ProjectLocked page displayed is
    /// passed as expectedToken to ProjectLocks.Acquire. An empty token or a non-project name is
    /// rejected up front, so a take-over always names the lease the user saw.
    /// </summary>
    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult TakeOverProject(string id, string dir, string name, string expectedToken)
    {
        string extension = Extensions.GetExtension(name);
        if((extension != "exap" && extension != "exmip") || string.IsNullOrEmpty(expectedToken))
            return BadRequest();
        return OpenProject(id, dir, name, Extensions.GetExtension(name) == "exmip", expectedToken);
    }
    /// <summary>
    /// Shared body of Exap, Exmip and TakeOverProject. The lease is taken before the file is read.
    /// If it is refused, the ProjectLocked view shows who holds it. Once held, the JSON is loaded
    /// and validated, and an invalid document or any exception releases the lease again. For audio
    /// projects, RefreshMidiSources runs inside the lease first. The token ends up in ViewData for
    /// the client to send back on saves, uploads and ReleaseProject.
    /// </summary>
    private IActionResult OpenProject(string id, string dir, string name, bool midi, string? expectedToken)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string path = midi ? GetMidiProjectPath(workspace, dir, name) : GetAudioProjectPath(workspace, dir, name);
        if(!System.IO.File.Exists(path))
            return NotFound();
        ViewData["id"] = id;
        ViewData["dir"] = dir;
        ViewData["name"] = name;
        var lease = projectLocks.Acquire(path, SessionManagement.GetUserID(HttpContext), SessionManagement.GetUserName(HttpContext), expectedToken, out var holder);
        if(lease == null)
        {
            // When Acquire returns no lease it reports the current holder through the out
            // parameter, whose name and token feed the locked page and a possible take-over.
            ViewData["holder"] = holder!.UserName;
            ViewData["expectedToken"] = holder.Token;
            return View("ProjectLocked");
        }
        object? project;
        try
        {
            project = midi ? System.Text.Json.JsonSerializer.Deserialize<MidiProject>(System.IO.File.ReadAllText(path), MidiProjectJsonOptions) :
                System.Text.Json.JsonSerializer.Deserialize<AudioProject>(System.IO.File.ReadAllText(path), AudioProjectJsonOptions);
            if(project == null || (midi && !IsValidMidiProject((MidiProject)project)) || (!midi && !IsValidAudioProject((AudioProject)project)))
            {
                projectLocks.Release(path, SessionManagement.GetUserID(HttpContext), lease.Token);
                return BadRequest(midi ? "The MIDI project is invalid." : "The audio project is invalid.");
            }
            // Updating linked MIDI renders rewrites the audio project file, so it runs through
            // Run. Run returns false when the lease is no longer held by this user and token.
            if(!midi && !projectLocks.Run(path, SessionManagement.GetUserID(HttpContext), lease.Token, () => RefreshMidiSources(workspace, path, (AudioProject)project)))
                return Conflict("The editing lock was lost while opening the project. Reopen it to continue.");
        }
        catch
        {
            projectLocks.Release(path, SessionManagement.GetUserID(HttpContext), lease.Token);
            throw;
        }
        ViewData["lockToken"] = lease.Token;
        return View(midi ? "MidiProject" : "AudioProject", project);
    }
    /// <summary>
    /// Hands the project's lease back, typically when the editor closes. The path is rebuilt the
    /// same way OpenProject built it so ProjectLocks finds the lease. The response is 204 whatever
    /// Release did.
    /// </summary>
    [HttpPost]
    public IActionResult ReleaseProject(string id, string dir, string name, [FromForm] string token)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return NotFound();
        string extension = Extensions.GetExtension(name);
        if(extension != "exap" && extension != "exmip")
            return BadRequest();
        string path = Extensions.GetExtension(name) == "exmip" ? GetMidiProjectPath(workspace, dir, name) : GetAudioProjectPath(workspace, dir, name);
        projectLocks.Release(path, SessionManagement.GetUserID(HttpContext), token);
        return NoContent();
    }
    /// <summary>
    /// Saves the posted audio project. Validation runs first, without touching the lease. The write
    /// happens only inside Run, so a client whose lease was taken over cannot overwrite the new
    /// holder's work.
    /// </summary>
    [HttpPost]
    public IActionResult SaveAudioProject(string id, string dir, string name, [FromBody] AudioProject project)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return NotFound();
        if(!IsValidAudioProject(project))
            return BadRequest("The audio project contains invalid values.");
        string path = GetAudioProjectPath(workspace, dir, name);
        if(!System.IO.File.Exists(path))
            return NotFound();
        if(!projectLocks.Run(path, SessionManagement.GetUserID(HttpContext), Request.Headers["X-Project-Lock"], () =>
            {
                WriteAudioProject(path, project);
                // After the new file is written, media files that no source references any more
                // are deleted, including uploads that were never added to a saved project.
                CleanupProjectMediaDirectory(GetAudioSourceDirectory(workspace, dir, name), project.Sources.Select(source => source.FileName));
            }))
            return Conflict("The editing lock was lost. Your changes were not saved. Reopen the project to continue.");
        AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "update", name);
        return NoContent();
    }
    /// <summary>
    /// Stores one audio file for an audio project and returns a new source entry. The entry is not
    /// written into the project here; the client adds it and persists it with SaveAudioProject, and
    /// until then the next save's cleanup would delete the file. The size limit is 512 × 1024² =
    /// 536,870,912 bytes.
    /// </summary>
    [HttpPost, RequestSizeLimit(512L * 1024 * 1024)]
    public async Task<IActionResult> UploadAudioSource(string id, string dir, string name, double duration, IFormFile file, CancellationToken cancellationToken)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return NotFound();
        if (file.Length == 0 || !file.ContentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
            return BadRequest("Only non-empty audio files are supported.");
        string projectPath = GetAudioProjectPath(workspace, dir, name);
        if (!System.IO.File.Exists(projectPath))
            return NotFound();
        string? lockToken = Request.Headers["X-Project-Lock"];
        // The lease is checked before the copy and again after it, because a large upload can
        // outlast a take-over.
        if (!projectLocks.Holds(projectPath, SessionManagement.GetUserID(HttpContext), lockToken))
            return Conflict("The editing lock was lost. Reopen the project to continue.");
        string extension = Path.GetExtension(Path.GetFileName(file.FileName)).ToLowerInvariant();
        // The original extension is kept only if it is at most 10 characters of letters, digits
        // and dots: ".mp3" survives, while ".m p3" or a longer one leaves the stored file without
        // an extension.
        if (extension.Length > 10 || extension.Any(character => !char.IsLetterOrDigit(character) && character != '.'))
            extension = string.Empty;
        // Stored names are random 32-digit hex GUIDs, so uploads with the same original name never
        // collide and FileMode.CreateNew does not fail.
        string storedName = Guid.NewGuid().ToString("N") + extension;
        string sourceDirectory = GetAudioSourceDirectory(workspace, dir, name);
        Directory.CreateDirectory(sourceDirectory);
        using (var destination = new FileStream(Path.Combine(sourceDirectory, storedName), FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            await file.CopyToAsync(destination, cancellationToken);
        if (!projectLocks.Holds(projectPath, SessionManagement.GetUserID(HttpContext), lockToken))
        {
            // The lease was lost during the copy, so the orphaned file is removed rather than left
            // for a later cleanup.
            System.IO.File.Delete(Path.Combine(sourceDirectory, storedName));
            return Conflict("The editing lock was lost. Reopen the project to continue.");
        }
        var source = new AudioProjectSource
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = Path.GetFileName(file.FileName),
            FileName = storedName,
            ContentType = file.ContentType,
            Duration = Math.Max(0, duration)
        };
        return Json(source, AudioProjectJsonOptions);
    }
    /// <summary>
    /// Streams one media file of an audio project for playback, with range support so the player
    /// can seek.
    /// </summary>
    public IActionResult AudioSource(string id, string dir, string name, string source)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return NotFound();
        // Only a bare file name is accepted: "a/../x.wav" is rejected because GetFileName returns
        // "x.wav", which differs from the input.
        if(source != Path.GetFileName(source))
            return BadRequest();
        string projectPath = GetAudioProjectPath(workspace, dir, name);
        string sourcePath = Path.Combine(GetAudioSourceDirectory(workspace, dir, name), source);
        if(!System.IO.File.Exists(projectPath) || !System.IO.File.Exists(sourcePath))
            return NotFound();
        string contentType = Path.GetExtension(sourcePath).ToLowerInvariant() switch
        {
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            ".m4a" => "audio/mp4",
            ".aac" => "audio/aac",
            ".flac" => "audio/flac",
            ".webm" => "audio/webm",
            _ => "application/octet-stream"
        };
        var stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return File(stream, contentType, enableRangeProcessing: true);
    }
    /// <summary>
    /// Lists MIDI projects in the audio project's folder and all subfolders for the "add MIDI
    /// source" picker. Paths are relative to the workspace root with forward slashes, which is the
    /// form AddMidiSource and ResolveMidiReference accept. rendered tells whether an output.wav
    /// exists yet. Results are sorted by path.
    /// </summary>
    public IActionResult MidiProjectsForAudio(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if(workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return NotFound();
        string projectPath = GetAudioProjectPath(workspace, dir, name);
        if(!System.IO.File.Exists(projectPath))
            return NotFound();
        string workspaceRoot = workspace.GetFullPath("");
        string directoryPath = workspace.GetFullPath(dir);
        var projects = Directory.EnumerateFiles(directoryPath, "*.exmip", SearchOption.AllDirectories)
            .Select(path => new
            {
                path = Path.GetRelativePath(workspaceRoot, path).Replace('\\', '/'),
                name = Path.GetFileNameWithoutExtension(path),
                rendered = System.IO.File.Exists(path + ".data" + Path.DirectorySeparatorChar + "output.wav")
            })
            .OrderBy(item => item.path);
        return Json(projects);
    }
    /// <summary>
    /// Adds a MIDI project's rendered output.wav as a source of an audio project. The reference
    /// must resolve inside the workspace and inside the audio project's folder tree. The copy, its
    /// duration and its SHA-256 hash are taken inside the lease, and the source records the MIDI
    /// path and hash so RefreshMidiSources can pick up later renders.
    /// </summary>
    [HttpPost]
    public IActionResult AddMidiSource(string id, string dir, string name, [FromForm] string midiPath)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if(workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return NotFound();
        string projectPath = GetAudioProjectPath(workspace, dir, name);
        if(!System.IO.File.Exists(projectPath))
            return NotFound();
        string? resolvedMidiPath = ResolveMidiReference(workspace, midiPath);
        if(resolvedMidiPath == null)
            return BadRequest("Invalid MIDI project path.");
        // The trailing separator keeps the prefix test on whole folder names: with "/ws/music/" as
        // prefix, "/ws/music2/a.exmip" is not accepted as inside "/ws/music".
        string audioDirectoryPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(workspace.GetFullPath(dir))) + Path.DirectorySeparatorChar;
        // Case is ignored only on Windows, matching that file system's name comparison.
        if(!resolvedMidiPath.StartsWith(audioDirectoryPath, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            return BadRequest("The MIDI project must be in the audio project's folder or a subfolder.");
        string outputPath = resolvedMidiPath + ".data" + Path.DirectorySeparatorChar + "output.wav";
        if(!System.IO.File.Exists(resolvedMidiPath) || !System.IO.File.Exists(outputPath))
            return BadRequest("Save the MIDI project to generate output.wav before adding it.");
        AudioProjectSource? source = null;
        try
        {
            // The lambda assigns source, which stays null when Run returns false; that case is
            // answered with 409 before source is used.
            bool updated = projectLocks.Run(projectPath, SessionManagement.GetUserID(HttpContext), Request.Headers["X-Project-Lock"], () =>
            {
                // GetRenderedWavDuration throws InvalidDataException for a malformed render, which
                // becomes a 400 below; no file has been copied at that point.
                double duration = GetRenderedWavDuration(outputPath);
                string outputHash = GetFileHash(outputPath);
                string storedName = Guid.NewGuid().ToString("N") + ".wav";
                string destinationPath = Path.Combine(GetAudioSourceDirectory(workspace, dir, name), storedName);
                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
                System.IO.File.Copy(outputPath, destinationPath);
                source = new AudioProjectSource
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = Path.GetFileNameWithoutExtension(resolvedMidiPath) + " (MIDI)",
                    FileName = storedName,
                    ContentType = "audio/wav",
                    Duration = duration,
                    MidiProjectPath = midiPath.Replace('\\', '/'),
                    MidiOutputHash = outputHash
                };
            });
            if(!updated)
                return Conflict("The editing lock was lost. Reopen the project to continue.");
        }
        catch(InvalidDataException exception)
        {
            return BadRequest(exception.Message);
        }
        return Json(source, AudioProjectJsonOptions);
    }
    /// <summary>
    /// Saves a MIDI project together with its browser-rendered output.wav. The JSON arrives as a
    /// form field next to the WAV, so it is deserialized here by hand. Both are validated before
    /// the lease is used. Inside the lease the WAV replaces output.wav, then the project file is
    /// written, then unreferenced samples are removed.
    /// </summary>
    [HttpPost]
    public IActionResult SaveMidiProject(string id, string dir, string name, [FromForm] string projectJson, IFormFile output)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if(workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return NotFound();
        MidiProject? project;
        try
        {
            project = System.Text.Json.JsonSerializer.Deserialize<MidiProject>(projectJson, MidiProjectJsonOptions);
        }
        catch(JsonException)
        {
            return BadRequest("The MIDI project JSON is invalid.");
        }
        if(project == null || !IsValidMidiProject(project))
            return BadRequest("The MIDI project contains invalid values.");
        if(output == null || !IsValidRenderedWav(output, project))
            return BadRequest("The rendered MIDI output must be a 44.1 kHz stereo PCM WAV matching the project duration.");
        string path = GetMidiProjectPath(workspace, dir, name);
        if(!System.IO.File.Exists(path))
            return NotFound();
        if(!projectLocks.Run(path, SessionManagement.GetUserID(HttpContext), Request.Headers["X-Project-Lock"], () =>
        {
            string mediaDirectory = GetMidiMediaDirectory(workspace, dir, name);
            Directory.CreateDirectory(mediaDirectory);
            // The render is copied to a uniquely named .tmp in the same folder and then moved over
            // output.wav, so readers never see a partly written render.
            string temporaryOutputPath = Path.Combine(mediaDirectory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using(FileStream stream = new FileStream(temporaryOutputPath, FileMode.CreateNew))
                    output.CopyTo(stream);
                System.IO.File.Move(temporaryOutputPath, Path.Combine(mediaDirectory, "output.wav"), true);
            }
            finally
            {
                // After a successful move the temporary file no longer exists, and File.Delete
                // does not throw for a missing file, so this only cleans up after a failed copy or
                // move.
                System.IO.File.Delete(temporaryOutputPath);
            }
            WriteMidiProject(path, project);
            // output.wav is added to the keep-list because no row references it, yet AddMidiSource
            // and RefreshMidiSources read it.
            CleanupProjectMediaDirectory(mediaDirectory, project.Rows.Select(row => row.FileName).Append("output.wav"));
        }))
            return Conflict("The editing lock was lost. Your changes were not saved. Reopen the project to continue.");
        AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "update", name);
        return NoContent();
    }
    /// <summary>
    /// Stores one sample for a MIDI project and returns a new row. It follows UploadAudioSource
    /// step for step, including the double lease check, except that the row name drops the
    /// extension.
    /// </summary>
    [HttpPost, RequestSizeLimit(512L * 1024 * 1024)]
    public async Task<IActionResult> UploadMidiSample(string id, string dir, string name, double duration, IFormFile file, CancellationToken cancellationToken)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if(workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return NotFound();
        if(file.Length == 0 || !file.ContentType.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
            return BadRequest("Only non-empty audio samples are supported.");
        string projectPath = GetMidiProjectPath(workspace, dir, name);
        if(!System.IO.File.Exists(projectPath))
            return NotFound();
        string? lockToken = Request.Headers["X-Project-Lock"];
        if(!projectLocks.Holds(projectPath, SessionManagement.GetUserID(HttpContext), lockToken))
            return Conflict("The editing lock was lost. Reopen the project to continue.");
        string extension = Path.GetExtension(Path.GetFileName(file.FileName)).ToLowerInvariant();
        if(extension.Length > 10 || extension.Any(character => !char.IsLetterOrDigit(character) && character != '.'))
            extension = string.Empty;
        string storedName = Guid.NewGuid().ToString("N") + extension;
        string mediaDirectory = GetMidiMediaDirectory(workspace, dir, name);
        Directory.CreateDirectory(mediaDirectory);
        using(var destination = new FileStream(Path.Combine(mediaDirectory, storedName), FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            await file.CopyToAsync(destination, cancellationToken);
        if(!projectLocks.Holds(projectPath, SessionManagement.GetUserID(HttpContext), lockToken))
        {
            System.IO.File.Delete(Path.Combine(mediaDirectory, storedName));
            return Conflict("The editing lock was lost. Reopen the project to continue.");
        }
        var row = new MidiProjectRow
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = Path.GetFileNameWithoutExtension(file.FileName),
            FileName = storedName,
            ContentType = file.ContentType,
            Duration = Math.Max(0, duration)
        };
        return Json(row, MidiProjectJsonOptions);
    }
    /// <summary>
    /// Streams one sample of a MIDI project; the same bare-file-name rule as AudioSource applies.
    /// </summary>
    public IActionResult MidiSample(string id, string dir, string name, string sample)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if(workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return NotFound();
        if(sample != Path.GetFileName(sample))
            return BadRequest();
        string projectPath = GetMidiProjectPath(workspace, dir, name);
        string samplePath = Path.Combine(GetMidiMediaDirectory(workspace, dir, name), sample);
        if(!System.IO.File.Exists(projectPath) || !System.IO.File.Exists(samplePath))
            return NotFound();
        var stream = new FileStream(samplePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        return File(stream, GetAudioContentType(samplePath), enableRangeProcessing: true);
    }
    /// <summary>
    /// Streams a workspace file for the picture, audio, video and PDF viewers with range support.
    /// The content type follows the extension, and unknown types are sent as octet-stream.
    /// </summary>
    public IActionResult MediaData(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string path = workspace.GetFullPath(dir, name);
        string ext = Extensions.GetExtension(path);
        string contentType = ext switch
        {
            "jpg" => "image/jpeg",
            "png" => "image/png",
            "pdf" => "application/pdf",
            "mp3" => "audio/mpeg",
            "wav" => "audio/wav",
            "mp4" => "video/mp4",
            _ => "application/octet-stream"
        };
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        return File(stream, contentType, enableRangeProcessing: true);
    }
    /// <summary>
    /// Shows a note. A .md file is converted to HTML with Markdig's advanced extensions. A .txt
    /// file is passed through as raw text. The extension test ignores case.
    /// </summary>
    public IActionResult Markdown(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string path = workspace.GetFullPath(dir, name);
        ViewData["id"] = id;
        ViewData["dir"] = dir;
        ViewData["name"] = name;
        var content = System.IO.File.ReadAllText(path);
        if (name.ToLower().EndsWith(".md"))
        {
            var pipeline = new Markdig.MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
            content = Markdig.Markdown.ToHtml(content, pipeline);
        }
        ViewData["content"] = content;
        return View();
    }
    public IActionResult EditMarkdown(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string path = workspace.GetFullPath(dir, name);
        ViewData["id"] = id;
        ViewData["dir"] = dir;
        ViewData["name"] = name;
        var content = System.IO.File.ReadAllText(path);
        ViewData["content"] = content;
        return View();
    }
    /// <summary>
    /// Overwrites the note with the submitted text and returns to the viewer. The log entry is
    /// written before the file.
    /// </summary>
    public IActionResult SaveMarkdown(string id, string dir, string name, string content)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string path = workspace.GetFullPath(dir, name);
        AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "update", name);
        System.IO.File.WriteAllText(path, content);
        return RedirectToAction(nameof(Markdown), new { id, dir, name });
    }
    public IActionResult Pdf(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        ViewData["id"] = id;
        ViewData["dir"] = dir;
        ViewData["name"] = name;
        return View();
    }
    /// <summary>
    /// Opens a letter in the editor. The document is deserialized and validated, and malformed JSON
    /// or invalid content both give the same 400.
    /// </summary>
    public IActionResult Letter(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string path = GetLetterPath(workspace, dir, name);
        LetterDocument? letter;
        try
        {
            letter = System.Text.Json.JsonSerializer.Deserialize<LetterDocument>(System.IO.File.ReadAllText(path), LetterJsonOptions);
        }
        catch (JsonException)
        {
            return BadRequest("The letter document is invalid.");
        }
        if (letter == null || !IsValidLetter(letter))
            return BadRequest("The letter document is invalid.");
        ViewData["id"] = id;
        ViewData["dir"] = dir;
        ViewData["name"] = name;
        return View(letter);
    }
    /// <summary>
    /// Saves the posted letter after the same validation Letter applies, replacing the file through
    /// WriteLetter's temporary file.
    /// </summary>
    [HttpPost]
    public IActionResult SaveLetter(string id, string dir, string name, [FromBody] LetterDocument letter)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        if (!IsValidLetter(letter))
            return BadRequest("The letter document is invalid.");
        WriteLetter(GetLetterPath(workspace, dir, name), letter);
        AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "update", name);
        return Ok();
    }
    /// <summary>
    /// Renders the posted letter, not the stored file, to PDF, so unsaved edits are included. The
    /// current user's name and e-mail are passed to the renderer, and a session whose user no
    /// longer exists gets 401. "offer.letter" downloads as "offer.pdf".
    /// </summary>
    [HttpPost]
    public IActionResult ExportLetterPdf(string id, string dir, string name, [FromBody] LetterDocument letter)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        if (!IsValidLetter(letter))
            return BadRequest("The letter document is invalid.");
        var user = MasterDatabase.Instance.Users.Find(SessionManagement.GetUserID(HttpContext));
        if (user == null)
            return StatusCode(StatusCodes.Status401Unauthorized);
        var pdf = LetterPdfRenderer.Render(letter, Path.GetFileNameWithoutExtension(name), user.Name, user.EMail);
        return File(pdf, "application/pdf", Path.ChangeExtension(name, ".pdf"));
    }
    public IActionResult Table(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string path = workspace.GetFullPath(dir, name);
        ViewData["id"] = id;
        ViewData["dir"] = dir;
        ViewData["name"] = name;
        // Loads the CSV-backed table for the grid view.
        var table = CsvTable.FromFile(path);
        return View(table);
    }
    /// <summary>
    /// Appends a column. It gets the next index and is keyed by its lowercased name, the same key
    /// form TableInsert and TableUpdate use to find form fields. Every existing row gets a value at
    /// the new position: "0" for numbers and an empty string otherwise, keeping row lengths equal
    /// to the column count.
    /// </summary>
    public IActionResult TableAddColumn(string id, string dir, string name, string column, CsvDataType dataType)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string path = workspace.GetFullPath(dir, name);
        ViewData["id"] = id;
        ViewData["dir"] = dir;
        ViewData["name"] = name;
        var table = CsvTable.FromFile(path);
        var col = new CsvColumn
        {
            Index = table.Columns.Count,
            Name = column,
            Type = dataType
        };
        table.Columns.Add(col.Name.ToLower(), col);
        if (dataType == CsvDataType.Number)
        {
            foreach (var row in table.Rows)
                row.Values.Add("0");
        }
        else if (dataType == CsvDataType.Date)
        {
            foreach (var row in table.Rows)
                row.Values.Add("");
        }
        else
        {
            foreach (var row in table.Rows)
                row.Values.Add("");
        }
        table.Save(path);
        return View("Table", table);
    }
    /// <summary>
    /// Appends a row built from form fields named "col-" plus each lowercased column name. Values
    /// are added in the order the column collection yields them, and TableUpdate and TableExport
    /// read them back by column.Index, so that order must match the indexes.
    /// </summary>
    public IActionResult TableInsert(string id, string dir, string name, IFormCollection data)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string path = workspace.GetFullPath(dir, name);
        ViewData["id"] = id;
        ViewData["dir"] = dir;
        ViewData["name"] = name;
        var table = CsvTable.FromFile(path);
        var row = new CsvRow
        {
            Index = table.Rows.Count
        };
        foreach (var column in table.Columns.Values)
        {
            string value = data["col-" + column.Name.ToLower()];
            row.Values.Add(value);
        }
        table.Rows.Add(row);
        table.Save(path);
        return View("Table", table);
    }
    public IActionResult TableUpdate(string id, string dir, string name, IFormCollection data)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string path = workspace.GetFullPath(dir, name);
        ViewData["id"] = id;
        ViewData["dir"] = dir;
        ViewData["name"] = name;
        // The row to change is identified by the hidden sys_row_index field, and int.Parse throws
        // when it is missing or not a number.
        int rindex = int.Parse(data["sys_row_index"]);
        var table = CsvTable.FromFile(path);
        var row = table.Rows[rindex];
        foreach (var column in table.Columns.Values)
        {
            string value = data["col-" + column.Name.ToLower()];
            row.Values[column.Index] = value;
        }
        table.Save(path);
        return View("Table", table);
    }
    /// <summary>
    /// Removes a row by position and re-renders the table. An index outside the list makes RemoveAt
    /// throw.
    /// </summary>
    [HttpPost, ValidateAntiForgeryToken]
    public IActionResult TableDelete(string id, string dir, string name, int index)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string path = workspace.GetFullPath(dir, name);
        ViewData["id"] = id;
        ViewData["dir"] = dir;
        ViewData["name"] = name;
        var table = CsvTable.FromFile(path);
        table.Rows.RemoveAt(index);
        table.Save(path);
        return View("Table", table);
    }
    /// <summary>
    /// Exports the table as an .xlsx workbook in memory. Row 0 holds the column names and each data
    /// row goes to its own index + 1. Number and date cells are parsed with the invariant culture
    /// and typed, with dates shown as yyyy/MM/dd. Empty values leave the cell absent, and a value
    /// that does not parse makes the export throw.
    /// </summary>
    public IActionResult TableExport(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string path = workspace.GetFullPath(dir, name);
        var table = CsvTable.FromFile(path);
        var workbook = new XSSFWorkbook();
        var dateCellStyle = workbook.CreateCellStyle();
        var dataFormat = workbook.CreateDataFormat();
        dateCellStyle.DataFormat = dataFormat.GetFormat("yyyy/MM/dd");
        var sheet = workbook.CreateSheet("Table");
        var row = sheet.CreateRow(0);
        foreach (var column in table.Columns.Values)
        {
            row.CreateCell(column.Index).SetCellValue(column.Name);
        }
        foreach (var drow in table.Rows)
        {
            row = sheet.CreateRow(drow.Index + 1);
            foreach (var column in table.Columns.Values)
            {
                string val = drow.Values[column.Index];
                if (string.IsNullOrEmpty(val))
                    continue;
                if (column.Type == CsvDataType.Number)
                {
                    row.CreateCell(column.Index).SetCellValue(double.Parse(val, System.Globalization.CultureInfo.InvariantCulture));
                }
                else if (column.Type == CsvDataType.Date)
                {
                    var cell = row.CreateCell(column.Index);
                    cell.SetCellValue((DateTime.Parse(val, System.Globalization.CultureInfo.InvariantCulture)));
                    cell.CellStyle = dateCellStyle;
                }
                else
                {
                    row.CreateCell(column.Index).SetCellValue(val);
                }
            }
        }
        var ms = new MemoryStream();
        // The second argument leaves the MemoryStream open after writing, so it can be rewound and
        // handed to File, which disposes it once sent.
        workbook.Write(ms, true);
        ms.Flush();
        ms.Position = 0;
        return File(ms, "application/octet-stream", Path.ChangeExtension(name, "xlsx"));
    }
    /// <summary>
    /// Shows the share record for a file, or a null model when it is not shared. Each value is
    /// quote-escaped before it goes into the filter text, so "O'Brien.txt" is matched as the
    /// literal O''Brien.txt.
    /// </summary>
    public IActionResult Share(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        var sharedFile = MasterDatabase.Instance.SharedFiles.Where($"[WorkspaceID]='{EscapeSqlLiteral(id)}' AND [Directory]='{EscapeSqlLiteral(dir)}' AND [FileName]='{EscapeSqlLiteral(name)}'").FirstOrDefault();
        ViewData["id"] = id;
        ViewData["dir"] = dir;
        ViewData["name"] = name;
        return View(sharedFile);
    }
    /// <summary>
    /// Creates a share record for the file and redirects to its share page.
    /// </summary>
    public IActionResult CreateSharing(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        var sharedFile = new AppSharedFile();
        sharedFile.ID = Dravilor.Workspace.DBCore.IDGenerator.GenerateStrongGUID();
        sharedFile.UserID = SessionManagement.GetUserID(HttpContext);
        sharedFile.WorkspaceID = id;
        // A null dir is stored as an empty string, which is exactly what Share looks up, because
        // EscapeSqlLiteral turns null into an empty string too.
        sharedFile.Directory = dir ?? string.Empty;
        sharedFile.FileName = name;
        MasterDatabase.Instance.SharedFiles.Insert(sharedFile);
        AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "share", name);
        return RedirectToAction("Share", "Workspace", new { id, dir, name });
    }
    public IActionResult Scan(string id, string dir, string name)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        ViewData["id"] = id;
        ViewData["dir"] = dir;
        ViewData["name"] = name;
        return View();
    }
    /// <summary>
    /// Builds a PDF from uploaded page images, one A4 portrait page each. Empty parts are skipped.
    /// Any non-image part aborts with 400 before the PDF is saved. The file is written to dir/name,
    /// overwriting any existing file.
    /// </summary>
    public IActionResult UploadScan(string id, string dir, string name, [FromForm] List<IFormFile> pages)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        string path = workspace.GetFullPath(dir, name);
        using (var pdf = new PdfDocument())
        {
            pdf.Info.Title = name;
            foreach (var page in pages)
            {
                if (page.Length == 0)
                    continue;
                if (!page.ContentType.StartsWith("image/"))
                    return BadRequest($"Unsupported content-type: {page.ContentType} ({page.FileName})");
                using (var ms = new MemoryStream())
                {
                    page.CopyTo(ms);
                    ms.Position = 0;
                    using (var img = XImage.FromStream(ms))
                    {
                        var pdfPage = pdf.AddPage();
                        pdfPage.Size = PdfSharp.PageSize.A4;
                        pdfPage.Orientation = PdfSharp.PageOrientation.Portrait;
                        using (var gfx = XGraphics.FromPdfPage(pdfPage))
                        {
                            var target = new XRect(0, 0, pdfPage.Width - XUnit.Zero, pdfPage.Height - XUnit.Zero);
                            // CoverRect fills the whole page and crops what overflows. A 4000×3000
                            // photo on a page of about 595×842 points has aspect 1.333 against
                            // 0.707, so it is scaled to the full height (842) and about 1123 wide,
                            // starting near x = −264, which cuts both sides evenly.
                            var rect = CoverRect(img.PixelWidth, img.PixelHeight, target);
                            gfx.DrawImage(img, rect);
                        }
                    }
                }
            }
            pdf.Save(path);
        }
        AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "create", name + " (scan)");
        return RedirectToAction(nameof(Index), new { id, dir });
    }
    private static XRect FitRect(int imgW, int imgH, XRect target)
    {
        double aImg = (double)imgW / imgH;
        double aBox = target.Width / target.Height;
        double w, h;
        if (aImg > aBox) { w = target.Width; h = w / aImg; }
        else { h = target.Height; w = h * aImg; }
        double x = target.X + (target.Width - w) / 2;
        double y = target.Y + (target.Height - h) / 2;
        return new XRect(x, y, w, h);
    }
    /// <summary>
    /// Scales the image by the larger of the two ratios so the target is fully covered, then
    /// centres it. The edges that overflow fall outside the page.
    /// </summary>
    private static XRect CoverRect(int imgW, int imgH, XRect target)
    {
        double aImg = (double)imgW / imgH;
        double aBox = target.Width / target.Height;
        double w, h;
        if (aImg > aBox)
        {
            h = target.Height; w = h * aImg;
        }
        else
        {
            w = target.Width; h = w / aImg;
        }
        double x = target.X + (target.Width - w) / 2;
        double y = target.Y + (target.Height - h) / 2;
        return new XRect(x, y, w, h);
    }
    private static string MakeSafeFileName(string fileName)
    {
        foreach (var ch in Path.GetInvalidFileNameChars())
            fileName = fileName.Replace(ch, '_');
        return fileName.Trim();
    }
    /// <summary>
    /// Doubles every single quote so the value stays inside a '...' literal in the filter text;
    /// null becomes an empty string.
    /// </summary>
    private static string EscapeSqlLiteral(string? value)
    {
        return (value ?? string.Empty).Replace("'", "''");
    }
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive matching on read; indented
    /// output keeps the stored files readable.
    /// </summary>
    private static readonly JsonSerializerOptions LetterJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    private static readonly JsonSerializerOptions AudioProjectJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    private static readonly JsonSerializerOptions MidiProjectJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    /// <summary>
    /// Accepts only a bare file name with the .letter extension, so no request can read or write
    /// outside dir or treat another file type as a letter.
    /// </summary>
    private static string GetLetterPath(AppWorkspace workspace, string dir, string name)
    {
        if (name != Path.GetFileName(name) || Extensions.GetExtension(name) != "letter")
            throw new ArgumentException("Invalid letter name.", nameof(name));
        return workspace.GetFullPath(dir, name);
    }
    /// <summary>
    /// The JSON is written to a sibling .tmp file and moved over the target, so a failed write
    /// leaves the previous letter intact.
    /// </summary>
    private static void WriteLetter(string path, LetterDocument letter)
    {
        string temporaryPath = path + ".tmp";
        System.IO.File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(letter, LetterJsonOptions));
        System.IO.File.Move(temporaryPath, path, true);
    }
    /// <summary>
    /// Rejects letters outside the editor's limits. It checks the version, the counts of pages,
    /// paragraphs, runs and images, a total of 2,000,000 text characters, font sizes 6 to 72, five
    /// fixed font families, #rrggbb colours, and image rectangles within 210 × 297 (A4 in
    /// millimetres). Images must be PNG or JPEG base64 data URLs of at most 30,000,000 characters
    /// combined, and each must sit in the region its list claims.
    /// </summary>
    private static bool IsValidLetter(LetterDocument letter)
    {
        if (letter == null || letter.Header == null || letter.Footer == null || letter.HeaderImages == null || letter.FooterImages == null || letter.Pages == null ||
            letter.Version != 1 || letter.Pages.Count == 0 || letter.Pages.Count > 100 || letter.Header.Count > 100 || letter.Footer.Count > 100 ||
            letter.HeaderImages.Count > 100 || letter.FooterImages.Count > 100 ||
            letter.Pages.Any(page => page == null || page.Body == null || page.Images == null || page.Body.Count > 2000 || page.Images.Count > 100))
            return false;
        int textLength = 0;
        long imageSize = 0;
        // Header, footer and all page bodies are checked as one sequence, so the text limit counts
        // the whole letter.
        var paragraphs = letter.Header.Concat(letter.Footer).Concat(letter.Pages.SelectMany(page => page.Body));
        foreach (var paragraph in paragraphs)
        {
            if (paragraph == null || paragraph.Runs == null || paragraph.Alignment is not ("left" or "center" or "right") || paragraph.Runs.Count > 1000)
                return false;
            foreach (var run in paragraph.Runs)
            {
                if (run == null || run.Text == null || run.FontFamily == null || run.Color == null)
                    return false;
                textLength += run.Text.Length;
                if (textLength > 2_000_000 || !double.IsFinite(run.FontSize) || run.FontSize < 6 || run.FontSize > 72 ||
                    run.FontFamily is not ("Arial" or "Times New Roman" or "Courier New" or "Georgia" or "Verdana") ||
                    run.Color.Length != 7 || run.Color[0] != '#' || !run.Color.AsSpan(1).ToArray().All(Uri.IsHexDigit))
                    return false;
            }
        }
        foreach (var image in letter.HeaderImages.Concat(letter.FooterImages).Concat(letter.Pages.SelectMany(page => page.Images)))
        {
            if (image == null || image.DataUrl == null || !double.IsFinite(image.X) || !double.IsFinite(image.Y) || !double.IsFinite(image.Width) || !double.IsFinite(image.Height) ||
                image.X < 0 || image.Y < 0 || image.Width <= 0 || image.Height <= 0 || image.X + image.Width > 210 || image.Y + image.Height > 297 ||
                !(image.DataUrl.StartsWith("data:image/png;base64,", StringComparison.OrdinalIgnoreCase) ||
                  image.DataUrl.StartsWith("data:image/jpeg;base64,", StringComparison.OrdinalIgnoreCase)))
                return false;
            imageSize += image.DataUrl.Length;
            if (imageSize > 30_000_000)
                return false;
            // Decoding the part after the comma proves the base64 is well formed; the decoded
            // bytes are discarded.
            try { _ = Convert.FromBase64String(image.DataUrl[(image.DataUrl.IndexOf(',') + 1)..]); }
            catch (FormatException) { return false; }
        }
        return !letter.HeaderImages.Any(image => GetLetterImageRegion(image) != "header") &&
            !letter.FooterImages.Any(image => GetLetterImageRegion(image) != "footer") &&
            !letter.Pages.SelectMany(page => page.Images).Any(image => GetLetterImageRegion(image) != "body");
    }
    /// <summary>
    /// Classifies an image by its vertical centre in millimetres. Y = 20 with Height = 20 has
    /// centre 30 and counts as header. Y = 260 with Height = 20 has centre 270 and counts as
    /// footer. Y = 250 with Height = 30 has centre 265 and counts as body.
    /// </summary>
    private static string GetLetterImageRegion(LetterImage image)
    {
        double center = image.Y + image.Height / 2;
        if (center < 32)
            return "header";
        if (center >= 268)
            return "footer";
        return "body";
    }
    private static string CreateProjectArchive(string projectPath)
    {
        string archivePath = GetTemporaryPath(".zip");
        try
        {
            using (var archive = new FileStream(archivePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var zip = new System.IO.Compression.ZipArchive(archive, System.IO.Compression.ZipArchiveMode.Create))
            {
                var projectEntry = zip.CreateEntry("project.json", System.IO.Compression.CompressionLevel.Fastest);
                using (var entryStream = projectEntry.Open())
                using (var projectStream = new FileStream(projectPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    projectStream.CopyTo(entryStream);
                string mediaDirectory = projectPath + ".data";
                zip.CreateEntry("data/");
                if (Directory.Exists(mediaDirectory))
                    foreach (string path in Directory.EnumerateFiles(mediaDirectory, "*", SearchOption.TopDirectoryOnly))
                    {
                        var mediaEntry = zip.CreateEntry("data/" + Path.GetFileName(path), System.IO.Compression.CompressionLevel.Fastest);
                        using (var entryStream = mediaEntry.Open())
                        using (var mediaStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                            mediaStream.CopyTo(entryStream);
                    }
            }
            return archivePath;
        }
        catch
        {
            System.IO.File.Delete(archivePath);
            throw;
        }
    }
    /// <summary>
    /// Unpacks an uploaded project archive into projectPath and projectPath + ".data", and never
    /// overwrites an existing project. All entries are checked from the zip directory before
    /// anything is extracted. project.json is extracted and validated against the media names next,
    /// and only then are the media files extracted into a staging folder. Everything lands in the
    /// workspace by two moves, and the staging folder is deleted whether the import succeeds or
    /// fails.
    /// </summary>
    private static async Task ImportProjectArchive(IFormFile file, string projectPath, string extension)
    {
        if (System.IO.File.Exists(projectPath) || System.IO.File.Exists(projectPath + ".data") || Directory.Exists(projectPath + ".data"))
            throw new IOException("A project or media folder with this name already exists.");
        string stagingDirectory = GetTemporaryPath(string.Empty);
        string stagedProjectPath = Path.Combine(stagingDirectory, "project.json");
        string stagedMediaDirectory = Path.Combine(stagingDirectory, "data");
        Directory.CreateDirectory(stagedMediaDirectory);
        try
        {
            using (var input = file.OpenReadStream())
            using (var archive = new System.IO.Compression.ZipArchive(input, System.IO.Compression.ZipArchiveMode.Read))
            {
                if (archive.Entries.Count > MaximumProjectArchiveEntries)
                    throw new InvalidDataException("The project archive contains too many files.");
                System.IO.Compression.ZipArchiveEntry? projectEntry = null;
                var mediaFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long unpackedSize = 0;
                foreach (var entry in archive.Entries)
                {
                    string name = entry.FullName.Replace('\\', '/');
                    // Length is the declared uncompressed size. The checked addition throws
                    // OverflowException on wrap-around, which is turned into the same "too large"
                    // message below.
                    unpackedSize = checked(unpackedSize + entry.Length);
                    if (unpackedSize > MaximumProjectArchiveSize)
                        throw new InvalidDataException("The unpacked project archive is too large.");
                    if (name == "project.json")
                    {
                        if (projectEntry != null || entry.Length > MaximumProjectJsonSize)
                            throw new InvalidDataException("The project archive contains an invalid project.json file.");
                        projectEntry = entry;
                    }
                    else if (name != "data/" || !string.IsNullOrEmpty(entry.Name))
                    {
                        if (!name.StartsWith("data/", StringComparison.Ordinal) || name.Length <= 5 ||
                            name.Substring(5) != entry.Name || string.IsNullOrEmpty(entry.Name))
                            throw new InvalidDataException("The project archive may only contain project.json and files in data/.");
                        // Names are compared ignoring case, so "A.wav" and "a.wav" count as
                        // duplicates and cannot overwrite each other on a case-insensitive disk.
                        if (!mediaFileNames.Add(entry.Name))
                            throw new InvalidDataException("The project archive contains duplicate media files.");
                    }
                }
                if (projectEntry == null)
                    throw new InvalidDataException("The project archive does not contain project.json.");
                using (var source = projectEntry.Open())
                using (var destination = new FileStream(stagedProjectPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    await source.CopyToAsync(destination);
                // Validation happens before the media are extracted, so a bad project costs no
                // media writes.
                ValidateImportedProject(stagedProjectPath, extension, mediaFileNames);
                // This filter selects the same entries the checks above accepted as media files;
                // FileMode.CreateNew would throw on a repeated name anyway.
                foreach (var entry in archive.Entries.Where(entry => entry.FullName.Replace('\\', '/').StartsWith("data/", StringComparison.Ordinal) && !string.IsNullOrEmpty(entry.Name)))
                    using (var source = entry.Open())
                    using (var destination = new FileStream(Path.Combine(stagedMediaDirectory, entry.Name), FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                        await source.CopyToAsync(destination);
                Directory.CreateDirectory(Path.GetDirectoryName(projectPath)!);
                // The project file is moved first; if the media folder then fails to move, the
                // project file is deleted so no project is left without its media.
                System.IO.File.Move(stagedProjectPath, projectPath);
                try { Directory.Move(stagedMediaDirectory, projectPath + ".data"); }
                catch { System.IO.File.Delete(projectPath); throw; }
            }
        }
        catch (OverflowException exception)
        {
            throw new InvalidDataException("The unpacked project archive is too large.", exception);
        }
        finally
        {
            if (Directory.Exists(stagingDirectory))
                Directory.Delete(stagingDirectory, true);
        }
    }
    /// <summary>
    /// Deserializes the staged project.json with the type chosen by extension, applies the same
    /// validation as opening, and requires every media file the project references to be in the
    /// archive. Extra media files are allowed.
    /// </summary>
    private static void ValidateImportedProject(string projectPath, string extension, HashSet<string> mediaFileNames)
    {
        string json = System.IO.File.ReadAllText(projectPath);
        IEnumerable<string> referencedFileNames;
        if (extension == ".exap")
        {
            var project = System.Text.Json.JsonSerializer.Deserialize<AudioProject>(json, AudioProjectJsonOptions);
            if (project == null || !IsValidAudioProject(project))
                throw new InvalidDataException("The audio project is invalid.");
            referencedFileNames = project.Sources.Select(source => source.FileName);
        }
        else
        {
            var project = System.Text.Json.JsonSerializer.Deserialize<MidiProject>(json, MidiProjectJsonOptions);
            if (project == null || !IsValidMidiProject(project))
                throw new InvalidDataException("The MIDI project is invalid.");
            referencedFileNames = project.Rows.Select(row => row.FileName);
        }
        if (referencedFileNames.Any(fileName => !mediaFileNames.Contains(fileName)))
            throw new InvalidDataException("The project archive is missing referenced media files.");
    }
    /// <summary>
    /// Returns a fresh GUID-named path in the app's tmp folder, creating the folder if needed. An
    /// empty extension is used to get a staging folder name.
    /// </summary>
    private static string GetTemporaryPath(string extension)
    {
        string path = Path.Combine(AppInit.AppDataPath, "tmp");
        Directory.CreateDirectory(path);
        return Path.Combine(path, Dravilor.Workspace.DBCore.IDGenerator.GenerateGUID() + extension);
    }
    /// <summary>
    /// Turns a workspace-relative .exmip reference into an absolute path, or null if it is blank,
    /// rooted, of another extension, or escapes the workspace root. "music/beat.exmip" resolves
    /// under the root, while "../beat.exmip" normalises outside it and is refused.
    /// </summary>
    private static string? ResolveMidiReference(AppWorkspace workspace, string reference)
    {
        if(string.IsNullOrWhiteSpace(reference) || Path.IsPathRooted(reference) || !Path.GetExtension(reference).Equals(".exmip", StringComparison.OrdinalIgnoreCase))
            return null;
        string workspaceRoot = Path.GetFullPath(workspace.GetFullPath(""));
        string resolved = Path.GetFullPath(Path.Combine(workspaceRoot, reference.Replace('/', Path.DirectorySeparatorChar)));
        return resolved.StartsWith(Path.TrimEndingDirectorySeparator(workspaceRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? resolved : null;
    }
    /// <summary>
    /// Returns the file's SHA-256 as 64 uppercase hex characters; RefreshMidiSources compares these
    /// strings to detect a new render.
    /// </summary>
    private static string GetFileHash(string path)
    {
        using(var stream = System.IO.File.OpenRead(path))
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
    /// <summary>
    /// Accepts only the exact 44-byte header the MIDI renderer writes: RIFF size equal to file
    /// length − 8, a 16-byte fmt chunk, PCM, 2 channels, 44,100 Hz, 176,400 bytes per second
    /// (44,100 × 2 channels × 2 bytes), block align 4, 16 bits, and a data chunk that fills the
    /// rest in whole frames. Duration is the data size divided by 176,400, so a 1,764,044-byte file
    /// lasts 10 seconds. Reading stops at the first mismatch.
    /// </summary>
    private static double GetRenderedWavDuration(string path)
    {
        using(var file = System.IO.File.OpenRead(path))
        using(var reader = new BinaryReader(file))
        {
            if(file.Length < 44 || new string(reader.ReadChars(4)) != "RIFF" || reader.ReadUInt32() != file.Length - 8 || new string(reader.ReadChars(4)) != "WAVE" || new string(reader.ReadChars(4)) != "fmt " || reader.ReadUInt32() != 16 || reader.ReadUInt16() != 1 || reader.ReadUInt16() != 2 || reader.ReadUInt32() != 44100 || reader.ReadUInt32() != 176400 || reader.ReadUInt16() != 4 || reader.ReadUInt16() != 16 || new string(reader.ReadChars(4)) != "data" || reader.ReadUInt32() != file.Length - 44 || (file.Length - 44) % 4 != 0)
                throw new InvalidDataException("The MIDI output.wav is not a valid stereo PCM WAV.");
            return (file.Length - 44) / 176400d;
        }
    }
    /// <summary>
    /// Checks an uploaded render before it is stored. The expected duration is bars × beats per bar
    /// × 60 / bpm, capped at 600 seconds, and the file length must equal 44 + 4 × ceil(duration ×
    /// 44,100). For 4 bars of 4 beats at 120 bpm that is 8 s, 352,800 frames, and 1,411,244 bytes.
    /// The header is then checked field by field, as in GetRenderedWavDuration.
    /// </summary>
    private static bool IsValidRenderedWav(IFormFile output, MidiProject project)
    {
        double duration = project.Bars * project.BeatsPerBar * 60d / project.Bpm;
        if(duration > 600 || output.Length != 44 + 4L * (long)Math.Ceiling(duration * 44100d))
            return false;
        using(var stream = output.OpenReadStream())
        using(var reader = new BinaryReader(stream))
            return new string(reader.ReadChars(4)) == "RIFF" && reader.ReadUInt32() == output.Length - 8 && new string(reader.ReadChars(4)) == "WAVE" &&
                new string(reader.ReadChars(4)) == "fmt " && reader.ReadUInt32() == 16 && reader.ReadUInt16() == 1 && reader.ReadUInt16() == 2 && reader.ReadUInt32() == 44100 && reader.ReadUInt32() == 176400 && reader.ReadUInt16() == 4 && reader.ReadUInt16() == 16 && new string(reader.ReadChars(4)) == "data" && reader.ReadUInt32() == output.Length - 44;
    }
    /// <summary>
    /// Brings MIDI-linked sources of an audio project up to date when the project opens. A source
    /// is skipped when its MIDI project has no output.wav, or when the output hash is unchanged and
    /// the local copy exists. Otherwise the render is copied over the source's existing file name,
    /// its duration and hash are updated, and clips using it are trimmed to the new length. The
    /// project is written only if something changed.
    /// </summary>
    private static void RefreshMidiSources(AppWorkspace workspace, string audioPath, AudioProject project)
    {
        bool changed = false;
        foreach(var source in project.Sources.Where(source => source.MidiProjectPath != null))
        {
            // A reference that does not resolve throws InvalidDataException; OpenProject then
            // releases the lease and rethrows.
            string midiPath = ResolveMidiReference(workspace, source.MidiProjectPath!) ?? throw new InvalidDataException("The audio project contains an invalid MIDI reference.");
            string outputPath = midiPath + ".data" + Path.DirectorySeparatorChar + "output.wav";
            if(!System.IO.File.Exists(outputPath))
                continue;
            string sourcePath = Path.Combine(audioPath + ".data", source.FileName);
            string outputHash = GetFileHash(outputPath);
            if(outputHash == source.MidiOutputHash && System.IO.File.Exists(sourcePath))
                continue;
            double duration = GetRenderedWavDuration(outputPath);
            Directory.CreateDirectory(Path.GetDirectoryName(sourcePath)!);
            string temporaryPath = sourcePath + ".tmp";
            try
            {
                System.IO.File.Copy(outputPath, temporaryPath, true);
                System.IO.File.Move(temporaryPath, sourcePath, true);
            }
            finally
            {
                System.IO.File.Delete(temporaryPath);
            }
            source.Duration = duration;
            source.MidiOutputHash = outputHash;
            foreach(var clip in project.Tracks.SelectMany(track => track.Clips).Where(clip => clip.SourceId == source.Id))
            {
                // Clips are clamped to the new length. With a new duration of 5 s, a clip at
                // offset 6 with duration 3 becomes offset 4.99 with duration 0.01, while a clip at
                // offset 1 with duration 2 is unchanged.
                clip.SourceOffset = Math.Min(clip.SourceOffset, Math.Max(0, duration - 0.01));
                clip.Duration = Math.Min(clip.Duration, duration - clip.SourceOffset);
            }
            changed = true;
        }
        if(changed)
            WriteAudioProject(audioPath, project);
    }
    /// <summary>
    /// The project name must be a bare "*.exap" file name, otherwise ArgumentException. Every lock
    /// call depends on this path being built the same way each time.
    /// </summary>
    private static string GetAudioProjectPath(AppWorkspace workspace, string dir, string name)
    {
        if(name != Path.GetFileName(name) || Extensions.GetExtension(name) != "exap")
            throw new ArgumentException("Invalid audio project name.", nameof(name));
        return workspace.GetFullPath(dir, name);
    }
    /// <summary>
    /// The media folder is the project file name plus ".data", so "song.exap" keeps its media in
    /// "song.exap.data".
    /// </summary>
    private static string GetAudioSourceDirectory(AppWorkspace workspace, string dir, string name)
    {
        if(name != Path.GetFileName(name) || Extensions.GetExtension(name) != "exap")
            throw new ArgumentException("Invalid audio project name.", nameof(name));
        return workspace.GetFullPath(dir, name + ".data");
    }
    /// <summary>
    /// Writes through a sibling .tmp file and a replacing move, so a failed write leaves the
    /// previous project intact.
    /// </summary>
    private static void WriteAudioProject(string path, AudioProject project)
    {
        string temporaryPath = path + ".tmp";
        System.IO.File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(project, AudioProjectJsonOptions));
        System.IO.File.Move(temporaryPath, path, true);
    }
    /// <summary>
    /// Deletes every top-level file in the folder whose name is not in the list, comparing names
    /// without case. A missing folder is left alone, and subfolders are not touched.
    /// </summary>
    private static void CleanupProjectMediaDirectory(string directory, IEnumerable<string> referencedFileNames)
    {
        if(!Directory.Exists(directory))
            return;
        var referenced = referencedFileNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach(string path in Directory.EnumerateFiles(directory))
            if(!referenced.Contains(Path.GetFileName(path)))
                System.IO.File.Delete(path);
    }
    /// <summary>
    /// Structural rules for an audio project. Bpm must be 20 to 400 and beats per bar 1 to 32.
    /// There may be at most 10,000 sources and 1 to 1000 tracks, and the first track must be the
    /// only metronome. Source ids must be unique and non-blank, file names bare, and durations
    /// non-negative. Each clip must point to a known source, fit inside it with 0.001 s tolerance,
    /// and have gain 0 to 4; each track has volume 0 to 1.
    /// </summary>
    private static bool IsValidAudioProject(AudioProject project)
    {
        if(project.Name == null || project.Sources == null || project.Tracks == null || project.Version != 1 || project.Bpm < 20 || project.Bpm > 400 ||
            project.BeatsPerBar < 1 || project.BeatsPerBar > 32 || project.Sources.Count > 10000 || project.Tracks.Count == 0 ||
            project.Tracks.Count > 1000 || project.Sources.Any(source => source == null) || project.Tracks.Any(track => track == null || track.Clips == null) ||
            !project.Tracks[0].IsMetronome || project.Tracks.Count(track => track.IsMetronome) != 1)
            return false;
        var sourceIds = project.Sources.Select(source => source.Id).ToHashSet(StringComparer.Ordinal);
        if(sourceIds.Count != project.Sources.Count || project.Sources.Any(source => string.IsNullOrWhiteSpace(source.Id) || string.IsNullOrWhiteSpace(source.FileName) || source.FileName != Path.GetFileName(source.FileName) || source.Duration < 0))
            return false;
        // Built only after ids are known to be unique; ToDictionary would otherwise throw on a
        // duplicate key.
        var sourceDurations = project.Sources.ToDictionary(source => source.Id, source => source.Duration, StringComparer.Ordinal);
        return project.Tracks.All(track => track.Volume >= 0 && track.Volume <= 1 && track.Clips.Count <= 10000 && track.Clips.All(clip =>
            sourceIds.Contains(clip.SourceId) && clip.Start >= 0 && clip.SourceOffset >= 0 && clip.Duration > 0 &&
            clip.SourceOffset + clip.Duration <= sourceDurations[clip.SourceId] + 0.001 && clip.Gain >= 0 && clip.Gain <= 4));
    }
    /// <summary>
    /// Same rule as GetAudioProjectPath for "*.exmip" names.
    /// </summary>
    private static string GetMidiProjectPath(AppWorkspace workspace, string dir, string name)
    {
        if(name != Path.GetFileName(name) || Extensions.GetExtension(name) != "exmip")
            throw new ArgumentException("Invalid MIDI project name.", nameof(name));
        return workspace.GetFullPath(dir, name);
    }
    /// <summary>
    /// "beat.exmip" keeps its samples and output.wav in "beat.exmip.data".
    /// </summary>
    private static string GetMidiMediaDirectory(AppWorkspace workspace, string dir, string name)
    {
        if(name != Path.GetFileName(name) || Extensions.GetExtension(name) != "exmip")
            throw new ArgumentException("Invalid MIDI project name.", nameof(name));
        return workspace.GetFullPath(dir, name + ".data");
    }
    private static void WriteMidiProject(string path, MidiProject project)
    {
        string temporaryPath = path + ".tmp";
        System.IO.File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(project, MidiProjectJsonOptions));
        System.IO.File.Move(temporaryPath, path, true);
    }
    /// <summary>
    /// Structural rules for a MIDI project: version 1, bpm 20 to 400, 1 to 32 beats per bar, 1 to
    /// 1024 bars, and at most 1000 rows with unique non-blank ids, names of at most 200 characters,
    /// bare file names, and volume 0 to 1. Each row's steps must be distinct ticks below the limit,
    /// and every step weight must belong to an existing step and lie between 0 and 1.
    /// </summary>
    private static bool IsValidMidiProject(MidiProject project)
    {
        if(project.Name == null || project.Rows == null || project.Version != 1 || project.Bpm < 20 || project.Bpm > 400 || project.BeatsPerBar < 1 ||
            project.BeatsPerBar > 32 || project.Bars < 1 || project.Bars > 1024 || project.Rows.Count > 1000 || project.Rows.Any(row => row == null || row.Steps == null || row.StepWeights == null))
            return false;
        // Each beat has 32 ticks, so 4 bars of 4 beats allow steps 0 to 511. The largest case,
        // 1024 × 32 × 32 = 1,048,576, fits in an int; checked guards the multiplication anyway.
        int maximumTick = checked(project.Bars * project.BeatsPerBar * 32);
        var rowIds = project.Rows.Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
        return rowIds.Count == project.Rows.Count && project.Rows.All(row =>
            !string.IsNullOrWhiteSpace(row.Id) && !string.IsNullOrWhiteSpace(row.Name) && row.Name.Length <= 200 && !string.IsNullOrWhiteSpace(row.FileName) && row.FileName == Path.GetFileName(row.FileName) && row.Duration >= 0 && row.Volume >= 0 && row.Volume <= 1 && row.Steps.Count <= maximumTick && row.Steps.Distinct().Count() == row.Steps.Count && row.Steps.All(step => step >= 0 && step < maximumTick) && row.StepWeights.Count <= row.Steps.Count && row.StepWeights.All(weight => row.Steps.Contains(weight.Key) && weight.Value >= 0 && weight.Value <= 1));
    }
    /// <summary>
    /// Same extension-to-type map as AudioSource, used for MIDI samples.
    /// </summary>
    private static string GetAudioContentType(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".mp3" => "audio/mpeg",
            ".wav" => "audio/wav",
            ".ogg" => "audio/ogg",
            ".m4a" => "audio/mp4",
            ".aac" => "audio/aac",
            ".flac" => "audio/flac",
            ".webm" => "audio/webm",
            _ => "application/octet-stream"
        };
    }

    /// <summary>
    /// Shows the newest log entries of the workspace, 100 by default. top is parsed to an int and
    /// formatted back, so only an integer reaches the LIMIT clause, and non-numeric input makes
    /// int.Parse throw.
    /// </summary>
    public IActionResult Log(string id, string? top)
    {
        AppWorkspace? workspace = MasterDatabase.Instance.Workspaces.Find(id);
        if (workspace == null || HttpContext.Session.GetString("WorkspaceID") != id)
            return StatusCode(StatusCodes.Status404NotFound);
        if (string.IsNullOrEmpty(top))
            top = "100";
        else top = int.Parse(top).ToString();
        var log = AppLog.GetInstance(id);
        var logEntries = log.QueryObjectsSQL<AppLogEntry>("SELECT * FROM AppLogEntry ORDER BY [Time] DESC LIMIT " + top);
        ViewData["id"] = id;
        ViewData["top"] = top;
        return View(logEntries);
    }
}
