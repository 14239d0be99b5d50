using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using System.IO;
using Dravilor.Workspace.DBCore;
using Microsoft.AspNetCore.Http;
using Markdig;
using Dravilor.Workspace.Models;
using System.Text.Json;
using NPOI.XSSF.UserModel;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System.Net.Mail;
using PdfSharp.Pdf;
using PdfSharp.Drawing;

namespace Dravilor.Workspace.Controllers
{
	[LoginRequired]
	public class WorkspaceController : Controller
	{
		public IActionResult Select (string id, string dir)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null)
				return RedirectToAction("Index", "App");
			var userid = SessionManagement.GetUserID(HttpContext);
			var groups = SessionManagement.GetUserGroups(HttpContext);
			if (!ws.GetUsers().Contains(userid) && !ws.GetGroups().Any(g => groups.Contains(g)))
				return RedirectToAction("Index", "App");
			HttpContext.Session.SetString("WorkspaceID", id);
			return RedirectToAction("Index", "Workspace", new { id, dir });
		}

		public IActionResult Index (string id, string dir, string mode)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return RedirectToAction("Index", "App");
			var content = ws.GetDirectoryContent(dir);
			if (string.IsNullOrEmpty(mode))
			{
				mode = HttpContext.Session.GetString("viewMode");
				if (string.IsNullOrEmpty(mode))
					mode = "list";
			}
			HttpContext.Session.SetString("viewMode", mode);
			ViewData["id"] = ws.ID;
			ViewData["name"] = ws.Name;
			ViewData["mode"] = mode;
			return View(content);
		}

		public async Task<IActionResult> Upload(string id, string dir, string name, string lastModified, IFormFile file, IFormFile? thumb)
		{
			try
			{
				var ws = MasterDatabase.Instance.Workspaces.Find(id);
				if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
					return StatusCode(404);
				string fileName;
				if (string.IsNullOrEmpty(dir))
					fileName = ws.GetFullPath(name);
				else
					fileName = Path.Combine(ws.GetFullPath(dir), name);
				fileName = InWorkspace(ws.GetFullPath(string.Empty), fileName);
				var di = Path.GetDirectoryName(fileName);
				if (!Directory.Exists(di))
					Directory.CreateDirectory(di);
				using (var fileStream = new FileStream(fileName, FileMode.Create))
				{
					await file.CopyToAsync(fileStream);
				}
				if (thumb != null)
				{
					using (var fileStream = new FileStream(Path.ChangeExtension(fileName, "xwsthumb"), FileMode.Create))
					{
						await thumb.CopyToAsync(fileStream);
					}
				}
				if (!string.IsNullOrEmpty(lastModified))
				{
					var utc = DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(lastModified)).DateTime;
					System.IO.File.SetLastWriteTimeUtc(fileName, utc);
				}
				AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "upload", name);
				return StatusCode(200);
			}
			catch (Exception)
			{
				return StatusCode(500);
			}
		}

		public IActionResult Download(string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var filePath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			if (Directory.Exists(filePath))
			{
				var tmp = Path.Combine(AppInit.AppDataPath, "tmp");
				if (!Directory.Exists(tmp))
					Directory.CreateDirectory(tmp);
				tmp = Path.Combine(tmp, IDGenerator.GenerateGUID() + ".zip");
				System.IO.Compression.ZipFile.CreateFromDirectory(filePath, tmp);
				filePath = tmp;
				name += ".zip";
				var fs2 = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
				return new DeleteOnCompleteFileStreamResult(fs2, "application/octet-stream", filePath)
				{
					FileDownloadName = name
				};
			}
			var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
			return File(fs, "application/octet-stream", name);
		}

		[ResponseCache(Duration = 86400, Location = ResponseCacheLocation.Any, NoStore = false)]
		public IActionResult Thumb(string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var filePath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			filePath = Path.ChangeExtension(filePath, "xwsthumb");
			if (!System.IO.File.Exists(filePath))
				filePath = Path.Combine(AppInit.ContentPath, "img", "file.png");
			var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
			return File(fs, "image/jpg");
		}

		public IActionResult Create (string id, string dir, string name, string type)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			if (type == "dir")
			{
				var fullPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
				Directory.CreateDirectory(fullPath);
			}
			else if (type == "md")
			{
				var fileName = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name + ".md"));
				System.IO.File.WriteAllText(fileName, "");
			}
			else if (type == "txt")
			{
				var fileName = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name + ".txt"));
				System.IO.File.WriteAllText(fileName, "");
			}
			else if (type == "table")
			{
				var fileName = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name + ".table"));
				System.IO.File.WriteAllText(fileName, "");
			}
			else if (type == "scan")
			{
				return RedirectToAction("Scan", "Workspace", new { id, dir, name = name + ".pdf" });
			}
			AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "create", name + " (" + type + ")");
			return RedirectToAction("Index", "Workspace", new { id, dir });
		}

		public IActionResult Open (string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var fullPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			if (Directory.Exists(fullPath))
				return RedirectToAction("Index", "Workspace", new { id, dir = (dir + "/" + name).Trim('/') });
			var ext = fullPath.GetExtension();
			if (ext == "jpg" || ext == "png")
				return RedirectToAction("Pictures", "Workspace", new { id, dir, name });
			if (ext == "mp3" || ext == "wav")
				return RedirectToAction("Audio", "Workspace", new { id, dir, name });
			if (ext == "mp4")
				return RedirectToAction("Video", "Workspace", new { id, dir, name });
			if (ext == "md" || ext == "txt")
				return RedirectToAction("Markdown", "Workspace", new { id, dir, name });
			if (ext == "pdf")
				return RedirectToAction("Pdf", "Workspace", new { id, dir, name });
			if (ext == "table")
				return RedirectToAction("Table", "Workspace", new { id, dir, name });
			return RedirectToAction("Download", "Workspace", new { id, dir, name });
		}

		public IActionResult Delete (string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var fullPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			if (Directory.Exists(fullPath))
			{
				AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "delete (dir)", name);
				Directory.Delete(fullPath, true);
			}
			else
			{
				AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "delete", name);
				System.IO.File.Delete(fullPath);
			}
			return RedirectToAction("Index", "Workspace", new { id, dir });
		}

		public IActionResult Rename (string id, string dir, string name, string newname)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var fullPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			var newPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), newname));
			if (Directory.Exists(fullPath))
			{
				AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "rename (dir)", name + " -> " + newname);
				Directory.Move(fullPath, newPath);
			}
			else
			{
				AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "rename", name + " -> " + newname);
				System.IO.File.Move(fullPath, newPath);
			}
			return RedirectToAction("Index", "Workspace", new { id, dir });
		}

		public IActionResult Pictures(string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var dfiles = ws.SearchDirectoryFiles(dir, "jpg", "png");
			ViewData["id"] = id;
			ViewData["dir"] = dir;
			ViewData["name"] = name;
			return View(dfiles);
		}

		public IActionResult Audio(string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var dfiles = ws.SearchDirectoryFiles(dir, "mp3", "wav");
			ViewData["id"] = id;
			ViewData["dir"] = dir;
			ViewData["name"] = name;
			return View(dfiles);
		}

		public IActionResult Video(string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			ViewData["id"] = id;
			ViewData["dir"] = dir;
			ViewData["name"] = name;
			return View();
		}

		public IActionResult MediaData(string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var fullPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			var ext = fullPath.GetExtension();
			var ct = "application/octet-stream";
			if (ext == "jpg")
				ct = "image/jpg";
			else if (ext == "png")
				ct = "image/png";
			else if (ext == "pdf")
				ct = "application/pdf";
			var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
			return File(fs, ct);
		}

		public IActionResult Markdown(string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var fullPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			ViewData["id"] = id;
			ViewData["dir"] = dir;
			ViewData["name"] = name;
			var content = System.IO.File.ReadAllText(fullPath);
			if (name.ToLower().EndsWith(".md"))
				content = Markdig.Markdown.ToHtml(content);
			ViewData["content"] = content;
			return View();
		}

		public IActionResult EditMarkdown(string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var fullPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			ViewData["id"] = id;
			ViewData["dir"] = dir;
			ViewData["name"] = name;
			var content = System.IO.File.ReadAllText(fullPath);
			ViewData["content"] = content;
			return View();
		}

		public IActionResult SaveMarkdown(string id, string dir, string name, string content)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var fullPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "update", name);
			System.IO.File.WriteAllText(fullPath, content);
			return RedirectToAction("Markdown", "Workspace", new { id, dir, name });
		}

		public IActionResult Pdf(string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			ViewData["id"] = id;
			ViewData["dir"] = dir;
			ViewData["name"] = name;
			return View();
		}

		public IActionResult Table(string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var fullPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			ViewData["id"] = id;
			ViewData["dir"] = dir;
			ViewData["name"] = name;
			var t = CsvTable.FromFile(fullPath);
			return View(t);
		}

		public IActionResult TableAddColumn(string id, string dir, string name, string column, CsvDataType dataType)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var fullPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			ViewData["id"] = id;
			ViewData["dir"] = dir;
			ViewData["name"] = name;
			var t = CsvTable.FromFile(fullPath);
			var col = new CsvColumn
			{
				Index = t.Columns.Count,
				Name = column,
				Type = dataType
			};
			t.Columns.Add(col.Name.ToLower(), col);
			if (dataType == CsvDataType.Number)
				foreach (var r in t.Rows)
					r.Values.Add("0");
			else if (dataType == CsvDataType.Date)
				foreach (var r in t.Rows)
					r.Values.Add("");
			else
				foreach (var r in t.Rows)
					r.Values.Add("");
			t.Save(fullPath);
			return View("Table", t);
		}

		public IActionResult TableInsert(string id, string dir, string name, IFormCollection data)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var fullPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			ViewData["id"] = id;
			ViewData["dir"] = dir;
			ViewData["name"] = name;
			var t = CsvTable.FromFile(fullPath);
			var r = new CsvRow();
			r.Index = t.Rows.Count;
			foreach (var c in t.Columns.Values)
				r.Values.Add(data["col-" + c.Name.ToLower()]);
			t.Rows.Add(r);
			t.Save(fullPath);
			return View("Table", t);
		}

		public IActionResult TableUpdate(string id, string dir, string name, IFormCollection data)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var fullPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			ViewData["id"] = id;
			ViewData["dir"] = dir;
			ViewData["name"] = name;
			var sysIndex = int.Parse(data["sys_row_index"]);
			var t = CsvTable.FromFile(fullPath);
			var r = t.Rows[sysIndex];
			foreach (var c in t.Columns.Values)
				r.Values[c.Index] = data["col-" + c.Name.ToLower()];
			t.Save(fullPath);
			return View("Table", t);
		}

		public IActionResult TableDelete(string id, string dir, string name, int index)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var fullPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			ViewData["id"] = id;
			ViewData["dir"] = dir;
			ViewData["name"] = name;
			var t = CsvTable.FromFile(fullPath);
			t.Rows.RemoveAt(index);
			t.Save(fullPath);
			return View("Table", t);
		}

		public IActionResult TableExport(string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var fullPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			var t = CsvTable.FromFile(fullPath);

			var workbook = new XSSFWorkbook();
			var dateStyle = workbook.CreateCellStyle();
			short dateFormat = workbook.CreateDataFormat().GetFormat("yyyy/MM/dd");
			dateStyle.DataFormat = dateFormat;

			var sheet = workbook.CreateSheet("Table");
			var rowZero = sheet.CreateRow(0);
			foreach (var c in t.Columns.Values)
				rowZero.CreateCell(c.Index).SetCellValue(c.Name);
			foreach (var r in t.Rows)
			{
				rowZero = sheet.CreateRow(r.Index + 1);
				foreach (var c in t.Columns.Values)
				{
					var s = r.Values[c.Index];
					if (!string.IsNullOrEmpty(s))
						if (c.Type == CsvDataType.Number)
							rowZero.CreateCell(c.Index).SetCellValue(double.Parse(s, CultureInfo.InvariantCulture));
						else if (c.Type == CsvDataType.Date)
						{
							rowZero.CreateCell(c.Index).SetCellValue(DateTime.Parse(s, CultureInfo.InvariantCulture)).CellStyle = dateStyle;
						}
						else
							rowZero.CreateCell(c.Index).SetCellValue(s);
				}
			}

			var ms = new MemoryStream();
			workbook.Write(ms, leaveOpen: true);
			ms.Flush();
			ms.Position = 0;
			return File(ms, "application/octet-stream", Path.ChangeExtension(name, "xlsx"));
		}

		public IActionResult Share(string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var sf = MasterDatabase.Instance.SharedFiles.Where($"[WorkspaceID]='{EscapeSql(id)}' AND [Directory]='{EscapeSql(dir)}' AND [FileName]='{EscapeSql(name)}'").FirstOrDefault();
			ViewData["id"] = id;
			ViewData["dir"] = dir;
			ViewData["name"] = name;
			return View(sf);
		}

		private static string EscapeSql(string value)
		{
			return value?.Replace("'", "''");
		}

		public IActionResult CreateSharing(string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			var sf = new AppSharedFile();
			sf.ID = IDGenerator.GenerateStrongGUID();
			sf.UserID = SessionManagement.GetUserID(HttpContext);
			sf.WorkspaceID = id;
			sf.Directory = dir ?? string.Empty;
			sf.FileName = name;
			MasterDatabase.Instance.SharedFiles.Insert(sf);
			AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "share", name);
			return RedirectToAction("Share", "Workspace", new { id, dir, name });
		}

		public IActionResult Scan(string id, string dir, string name)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			ViewData["id"] = id;
			ViewData["dir"] = dir;
			ViewData["name"] = name;
			return View();
		}

		public IActionResult UploadScan(string id, string dir, string name, [FromForm] List<IFormFile> pages)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);

			var fullPath = InWorkspace(ws.GetFullPath(string.Empty), Path.Combine(ws.GetFullPath(dir), name));
			using (var doc = new PdfSharp.Pdf.PdfDocument())
			{
				doc.Info.Title = name;
				foreach (var f in pages)
				{
					if (f.Length > 0)
					{
						if (!f.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
							return BadRequest($"Unsupported content-type: {f.ContentType} ({f.FileName})");

						using var stream = new MemoryStream();
						f.CopyTo(stream);
						stream.Position = 0;

						using var img = PdfSharp.Drawing.XImage.FromStream(stream);

						var page = doc.AddPage();
						page.Size = PdfSharp.PageSize.A4;
						page.Orientation = PdfSharp.PageOrientation.Portrait;

						using var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);

						var target = new XRect(0, 0, page.Width.Point, page.Height.Point);

						// COVER
						XRect drawRect = CoverRect(img.PixelWidth, img.PixelHeight, target);

						gfx.DrawImage(img, drawRect);
					}
				}

				doc.Save(fullPath);
				AppLog.AddLog(id, SessionManagement.GetUserID(HttpContext), "create", name + " (scan)");
				return RedirectToAction("Index", "Workspace", new { id, dir });
			}
		}

		private static XRect FitRect(int imgW, int imgH, XRect target)
		{
			var imgAspect = (double)imgW / imgH;
			var targetAspect = target.Width / target.Height;
			double w, h;
			if (imgAspect > targetAspect)
			{
				w = target.Width;
				h = w / imgAspect;
			}
			else
			{
				h = target.Height;
				w = h * imgAspect;
			}
			var x = target.X + (target.Width - w) / 2;
			var y = target.Y + (target.Height - h) / 2;
			return new XRect(x, y, w, h);
		}

		private static XRect CoverRect(int imgW, int imgH, XRect target)
		{
			var imgAspect = (double)imgW / imgH;
			var targetAspect = target.Width / target.Height;
			double w, h;
			if (imgAspect > targetAspect)
			{
				h = target.Height;
				w = h * imgAspect;
			}
			else
			{
				w = target.Width;
				h = w / imgAspect;
			}
			var x = target.X + (target.Width - w) / 2;
			var y = target.Y + (target.Height - h) / 2;
			return new XRect(x, y, w, h);
		}

		private static string InWorkspace(string root, string path)
		{
			var rootPath = Path.GetFullPath(root);
			var prefix = Path.EndsInDirectorySeparator(rootPath) ? rootPath : rootPath + Path.DirectorySeparatorChar;
			var fullPath = Path.GetFullPath(path);
			if (fullPath != Path.TrimEndingDirectorySeparator(rootPath) && !fullPath.StartsWith(prefix, StringComparison.Ordinal))
				throw new UnauthorizedAccessException();
			return path;
		}

		private static string MakeSafeFileName(string fileName)
		{
			foreach (char c in Path.GetInvalidFileNameChars())
				fileName = fileName.Replace(c, '_');
			return fileName.Trim();
		}

		public IActionResult Log(string id, string top)
		{
			var ws = MasterDatabase.Instance.Workspaces.Find(id);
			if (ws == null || HttpContext.Session.GetString("WorkspaceID") != id)
				return StatusCode(404);
			if (string.IsNullOrEmpty(top))
				top = "100";
			else
				top = int.Parse(top).ToString();
			var log = AppLog.GetInstance(id).QueryObjectsSQL<AppLogEntry>("SELECT * FROM AppLogEntry ORDER BY [Time] DESC LIMIT " + top);
			ViewData["id"] = id;
			ViewData["top"] = top;
			return View(log);
		}
	}

	public class DeleteOnCompleteFileStreamResult : FileStreamResult
	{
		private readonly string _filePath;

		public DeleteOnCompleteFileStreamResult(Stream stream, string contentType, string filePath)
			: base(stream, contentType)
		{
			_filePath = filePath;
		}

		public override async Task ExecuteResultAsync(ActionContext context)
		{
			await base.ExecuteResultAsync(context);

			try
			{
				System.IO.File.Delete(_filePath);
			}
			catch
			{
			}
		}
	}
}
