using Microsoft.AspNetCore.Mvc;
using System.IO;

namespace Dravilor.Workspace.Controllers
{
    public class ShareController : Controller
    {
        public IActionResult File(string id)
        {
            AppSharedFile sf = MasterDatabase.Instance.SharedFiles.Find(id);
            if (sf == null)
            {
                return NotFound();
            }

            AppWorkspace ws = MasterDatabase.Instance.Workspaces.Find(sf.WorkspaceID);
            if(ws == null)
            {
                return NotFound();
            }

            string filename = Path.Combine(ws.GetFullPath(sf.Directory), sf.FileName);
            FileInfo fInfo = new FileInfo(filename);
            ViewData["size"] = fInfo.Length.ToHumanReadableFileSize();
            return View(sf);
        }

        public IActionResult Download(string id)
        {
            AppSharedFile sf = MasterDatabase.Instance.SharedFiles.Find(id);
            if (sf == null)
            {
                return NotFound();
            }

            AppWorkspace ws = MasterDatabase.Instance.Workspaces.Find(sf.WorkspaceID);
            if (ws == null)
            {
                return NotFound();
            }

            string filename = Path.Combine(ws.GetFullPath(sf.Directory), sf.FileName);
            var fStream = new FileStream(filename, FileMode.Open,
                                         FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            return File(fStream, "application/octet-stream", sf.FileName);
        }
    }
}
