/*
 * Serves files shared from a workspace by share id. File shows a page with the file's readable
 * size, and Download streams the file's bytes. Both look up the share, then its workspace, then
 * build the full path, and return 404 if either record is missing.
 */
using System.IO;
using Microsoft.AspNetCore.Mvc;

namespace Dravilor.Workspace.Controllers;

public class ShareController : Controller
{
    public IActionResult File(string id) {
        var sf = MasterDatabase.Instance.SharedFiles.Find(id);
        if (sf == null) return NotFound();
        var workspace = MasterDatabase.Instance.Workspaces.Find(sf.WorkspaceID);
        if (workspace == null) return NotFound();
        var file = workspace.GetFullPath(sf.Directory, sf.FileName);
        var fileInfo = new FileInfo(file);
        ViewData["size"] = fileInfo.Length.ToHumanReadableFileSize();
        return View(sf);
    }

    public IActionResult Download(string id) {
        var sf = MasterDatabase.Instance.SharedFiles.Find(id);
        if (sf == null) return NotFound();
        var workspace = MasterDatabase.Instance.Workspaces.Find(sf.WorkspaceID);
        if (workspace == null) return NotFound();
        var file = workspace.GetFullPath(sf.Directory, sf.FileName);
        var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        // With three arguments this calls the base Controller.File overload, not this action. The
        // result disposes the stream once the file has been sent under its shared name.
        return File(stream, "application/octet-stream", sf.FileName);
    }
}
