/*
 * Drives the workspace file manager end to end over HTTP as signed-in users. Each test stores its
 * own workspace record in the master database under a "wstests_" id, creates and signs in a
 * matching member, and selects that workspace. It then appends "/" plus the workspace id to every
 * action path. Results are checked both in responses and directly on disk through GetFullPath.
 * Coverage: access control, uploads with timestamps and thumbnails, zipped folder downloads,
 * creating each document type, opening by extension, rename and delete logging, markdown, tables
 * with xlsx export, public share links, and scans assembled into PDF pages.
 */
using System.IO.Compression;
using System.Net;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace Dravilor.Workspace.Tests;

[Collection("app")]
public class WorkspaceTests(AppFixture app)
{
    /// <summary>
    /// Builds a URL-encoded body from tuples; the antiforgery tuple returned by
    /// AppFixture.FormToken is passed in the same way.
    /// </summary>
    private static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => KeyValuePair.Create(f.Key, f.Value)));

    /// <summary>
    /// Encodes a real 300×200 single-colour JPEG at quality 80, so the server gets a decodable
    /// image. Different colours give different bytes, which lets tests tell a photo from its
    /// thumbnail.
    /// </summary>
    private static byte[] Jpeg(SKColor color)
    {
        using var bitmap = new SKBitmap(300, 200);
        using (var canvas = new SKCanvas(bitmap))
            canvas.Clear(color);
        return bitmap.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
    }

    /// <summary>
    /// Writes the workspace record straight into the master database. InsertOrUpdate overwrites a
    /// record left with the same id. The groups default to "wstests", the group every Member user
    /// joins. CreateDirectory with an empty path creates the workspace root, so file actions have
    /// somewhere to write.
    /// </summary>
    private AppWorkspace NewWorkspace(string name, string groups = "wstests", string users = "")
    {
        var workspace = new AppWorkspace { ID = "wstests_" + name, Name = "WorkspaceTests " + name, Groups = groups, Users = users };
        MasterDatabase.Instance.Workspaces.InsertOrUpdate(workspace);
        workspace.CreateDirectory(string.Empty);
        return workspace;
    }

    /// <summary>
    /// The user is put in "users" and "wstests", so the default workspace admits them through its
    /// group. Select must answer with a redirect, and the later actions on this client depend on
    /// that selection.
    /// </summary>
    private async Task<(HttpClient Client, AppWorkspace Workspace, string Url)> Member(string name)
    {
        var workspace = NewWorkspace(name);
        app.CreateUser("wstests_" + name, "pw", "users,wstests");
        var client = await app.SignIn("wstests_" + name, "pw");
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Workspace/Select/" + workspace.ID)).StatusCode);
        return (client, workspace, "/" + workspace.ID);
    }

    /// <summary>
    /// Multipart form with name, dir and file parts; lastModified (Unix milliseconds) and thumb are
    /// added only when given.
    /// </summary>
    private static async Task<HttpResponseMessage> Upload(HttpClient client, string url, string dir, string name, byte[] data, long? lastModified = null, byte[]? thumb = null)
    {
        var form = new MultipartFormDataContent { { new StringContent(name), "name" }, { new StringContent(dir), "dir" }, { new ByteArrayContent(data), "file", name } };
        if (lastModified != null)
            form.Add(new StringContent(lastModified.ToString()!), "lastModified");
        if (thumb != null)
            form.Add(new ByteArrayContent(thumb), "thumb", "thumb.jpg");
        return await client.PostAsync("/Workspace/Upload" + url, form);
    }

    [Fact]
    public async Task SelectAdmitsGroupOrUserMembersOnlyAndActionsNeedTheSelectedWorkspace()
    {
        var (member, own, _) = await Member("select");
        // byGroup admits only through group wstests_sg. byUser admits through its comma-separated
        // Users list, which names wstests_su.
        var byGroup = NewWorkspace("select_group", "other,wstests_sg");
        var byUser = NewWorkspace("select_user", "other", "someone,wstests_su");
        // wstests_su reaches byGroup through its group and byUser through its name. wstests_sx is
        // only in "users", so it is admitted to neither and not to own.
        app.CreateUser("wstests_su", "pw", "users,wstests_sg");
        app.CreateUser("wstests_sx", "pw", "users");
        var admitted = await app.SignIn("wstests_su", "pw");
        foreach (var workspace in new[] { byGroup, byUser })
            Assert.StartsWith("/Workspace/Index/" + workspace.ID, (await admitted.GetAsync("/Workspace/Select/" + workspace.ID)).Headers.Location!.ToString());

        var outsider = await app.SignIn("wstests_sx", "pw");
        // A non-member's Select is sent back to the workspace list.
        Assert.Equal("/App/Workspaces", (await outsider.GetAsync("/Workspace/Select/" + own.ID)).Headers.Location!.ToString());
        // A file that every refused action below must leave in place.
        System.IO.File.WriteAllText(own.GetFullPath("secret.txt"), "secret");
        foreach (var client in new[] { outsider, member })
        {
            // The member of own tries byGroup, which it cannot select because it is not in
            // wstests_sg; the outsider tries own. Both must get 404 for every action and be sent
            // back to the list from Index.
            var url = client == member ? "/" + byGroup.ID : "/" + own.ID;
            foreach (var action in new[] { "Download", "Thumb", "Open", "MediaData", "Markdown", "Share", "CreateSharing", "Log" })
                Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/Workspace/{action}{url}?name=secret.txt")).StatusCode);
            // A valid token from the Account page makes the token check pass, so the 404 comes
            // from the workspace check.
            Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync($"/Workspace/Delete{url}?name=secret.txt", Form(await AppFixture.FormToken(client, "/App/Account")))).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await Upload(client, url, "", "x.txt", [1])).StatusCode);
            Assert.Equal("/App/Workspaces", (await client.GetAsync("/Workspace/Index" + url)).Headers.Location!.ToString());
        }
        Assert.True(System.IO.File.Exists(own.GetFullPath("secret.txt")));
        Assert.False(System.IO.File.Exists(byGroup.GetFullPath("x.txt")));
    }

    [Fact]
    public async Task UploadKeepsLastModifiedAndThumbThenThumbAndDownloadServeThem()
    {
        var (client, workspace, url) = await Member("upload");
        var photo = Jpeg(SKColors.Red);
        var thumb = Jpeg(SKColors.Blue);
        var modified = new DateTimeOffset(2024, 3, 5, 7, 9, 11, TimeSpan.Zero);
        // The nested folder trip/day1 does not exist beforehand and comes into being through the
        // upload; the timestamp is sent in milliseconds.
        Assert.Equal(HttpStatusCode.OK, (await Upload(client, url, "trip/day1", "photo.jpg", photo, modified.ToUnixTimeMilliseconds(), thumb)).StatusCode);

        // The server sets the file's last-write time from lastModified.
        Assert.Equal(modified.UtcDateTime, System.IO.File.GetLastWriteTimeUtc(workspace.GetFullPath("trip/day1/photo.jpg")));
        var listing = await client.GetStringAsync("/Workspace/Index" + url + "?dir=trip/day1&mode=list");
        Assert.Contains("photo.jpg", listing);
        // The listing shows the size in the same format ToHumanReadableFileSize produces.
        Assert.Contains(photo.LongLength.ToHumanReadableFileSize(), listing);
        // The parent folder appears as a link in the path.
        Assert.Contains(">trip</a>", listing);
        // Thumb returns the uploaded thumbnail bytes, not the photo; Download returns the
        // original.
        Assert.Equal(thumb, await client.GetByteArrayAsync("/Workspace/Thumb" + url + "?dir=trip/day1&name=photo.jpg"));
        Assert.Equal(photo, await client.GetByteArrayAsync("/Workspace/Download" + url + "?dir=trip/day1&name=photo.jpg"));

        var grid = await client.GetStringAsync("/Workspace/Index" + url + "?dir=trip/day1&mode=grid");
        // In grid markup the dir value is URL-encoded (%2F) and the ampersand is HTML-escaped.
        Assert.Contains("/Workspace/Thumb" + url + "?dir=trip%2Fday1&amp;name=photo.jpg", grid);
        // A page with no mode also carries thumbnail URLs for this folder.
        Assert.Contains("/Workspace/Thumb" + url, await client.GetStringAsync("/Workspace/Index" + url + "?dir=trip/day1"));
    }

    [Fact]
    public async Task FolderDownloadIsAZipOfItsFiles()
    {
        var (client, _, url) = await Member("zip");
        await client.PostAsync("/Workspace/Create" + url, Form(("name", "docs"), ("type", "dir")));
        await Upload(client, url, "docs", "a.txt", "alpha"u8.ToArray());
        // Uploading into docs/inner creates the inner folder.
        await Upload(client, url, "docs/inner", "b.txt", "beta"u8.ToArray());

        var response = await client.GetAsync("/Workspace/Download" + url + "?name=docs");
        // A folder downloads as "<folder>.zip".
        Assert.Equal("docs.zip", response.Content.Headers.ContentDisposition!.FileName);
        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        // Folder entries have an empty Name and are skipped. Backslashes are turned into slashes
        // before comparing, and paths are relative to the downloaded folder.
        Assert.Equal(["a.txt", "inner/b.txt"], zip.Entries.Where(e => e.Name != "").Select(e => e.FullName.Replace('\\', '/')).Order());
        using var reader = new StreamReader(zip.GetEntry("a.txt")!.Open());
        Assert.Equal("alpha", reader.ReadToEnd());
    }

    [Fact]
    public async Task CreateMakesEachType()
    {
        var (client, workspace, url) = await Member("create");
        // Every type is created under the same name "new"; the type decides the extension.
        foreach (var type in new[] { "dir", "md", "txt", "table", "letter", "scan", "exap", "exmip" })
        {
            var response = await client.PostAsync("/Workspace/Create" + url, Form(("dir", ""), ("name", "new"), ("type", type)));
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            // letter and scan lead to their editors, and every other type leads back to Index.
            var expected = type switch { "letter" => "/Workspace/Letter", "scan" => "/Workspace/Scan", _ => "/Workspace/Index" };
            Assert.StartsWith(expected + url, response.Headers.Location!.ToString());
        }
        Assert.True(Directory.Exists(workspace.GetFullPath("new")));
        foreach (var file in new[] { "new.md", "new.txt", "new.table", "new.letter", "new.exap", "new.exmip" })
            Assert.True(System.IO.File.Exists(workspace.GetFullPath(file)), file);
        // exap and exmip files also get a sibling ".data" folder.
        Assert.True(Directory.Exists(workspace.GetFullPath("new.exap.data")) && Directory.Exists(workspace.GetFullPath("new.exmip.data")));
        // scan writes no file yet. Repeating it shows that the redirect names new.pdf, which
        // UploadScan writes later.
        Assert.False(System.IO.File.Exists(workspace.GetFullPath("new.pdf")));
        Assert.Contains("name=new.pdf", (await client.PostAsync("/Workspace/Create" + url, Form(("name", "new"), ("type", "scan")))).Headers.Location!.ToString());
        // The log entry shows the name with the type in parentheses.
        Assert.Contains("new (table)", await client.GetStringAsync("/Workspace/Log" + url));
    }

    [Fact]
    public async Task OpenRedirectsByExtensionToViewersThatRender()
    {
        var (client, workspace, url) = await Member("open");
        workspace.CreateDirectory("sub");
        System.IO.File.WriteAllBytes(workspace.GetFullPath("sub/a.jpg"), Jpeg(SKColors.Green));
        // A one-byte .png is not a valid image, yet it is still treated as a picture by its
        // extension.
        System.IO.File.WriteAllBytes(workspace.GetFullPath("sub/b.png"), [1]);
        System.IO.File.WriteAllText(workspace.GetFullPath("sub/c.txt"), "<b>plain</b>");
        // Most of these files are never created, so Open must decide from the extension alone. The
        // one folder, inner, maps to Index.
        var cases = new Dictionary<string, string>
        {
            ["inner"] = "Index", ["a.jpg"] = "Pictures", ["s.mp3"] = "Audio", ["s.wav"] = "Audio", ["v.mp4"] = "Video", ["c.txt"] = "Markdown",
            ["m.md"] = "Markdown", ["d.pdf"] = "Pdf", ["t.table"] = "Table", ["l.letter"] = "Letter", ["p.exap"] = "Exap", ["p.exmip"] = "Exmip", ["z.bin"] = "Download",
        };
        workspace.CreateDirectory("sub/inner");
        foreach (var (name, action) in cases)
        {
            var location = (await client.GetAsync($"/Workspace/Open{url}?dir=sub&name={name}")).Headers.Location!.ToString();
            // For the folder the redirect carries dir=sub%2Finner and no name; files keep dir=sub
            // and add their name. So .txt opens in Markdown and unknown .bin goes to Download.
            Assert.StartsWith($"/Workspace/{action}{url}?dir=sub{(name == "inner" ? "%2Finner" : "&name=" + name)}", location);
        }
        var pictures = await client.GetStringAsync($"/Workspace/Pictures{url}?dir=sub&name=a.jpg");
        // The picture viewer lists the folder's other images, chosen by extension, and leaves out
        // the text file.
        Assert.Contains("name=b.png", pictures);
        Assert.DoesNotContain("name=c.txt", pictures);
        // The video and PDF viewers embed the file through its MediaData URL.
        Assert.Contains("src=\"/Workspace/MediaData" + url + "?dir=sub&amp;name=v.mp4\"", await client.GetStringAsync($"/Workspace/Video{url}?dir=sub&name=v.mp4"));
        Assert.Contains("src=\"/Workspace/MediaData" + url + "?dir=sub&amp;name=d.pdf\"", await client.GetStringAsync($"/Workspace/Pdf{url}?dir=sub&name=d.pdf"));
        // Plain .txt content is shown escaped inside pre, not rendered as markdown.
        Assert.Contains("<pre>&lt;b&gt;plain&lt;/b&gt;</pre>", await client.GetStringAsync($"/Workspace/Markdown{url}?dir=sub&name=c.txt"));
        var media = await client.GetAsync($"/Workspace/MediaData{url}?dir=sub&name=a.jpg");
        // MediaData sets the content type from the extension.
        Assert.Equal("image/jpeg", media.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task RenameAndDeleteAreLogged()
    {
        var (client, workspace, url) = await Member("rename");
        workspace.CreateDirectory("folder");
        System.IO.File.WriteAllText(workspace.GetFullPath("folder/note.md"), "x");
        await client.PostAsync("/Workspace/Create" + url, Form(("name", "memo"), ("type", "letter")));

        // One token serves all the POSTs below.
        var token = await AppFixture.FormToken(client, "/Workspace/Index" + url);
        // dir names the folder that holds the file; without dir the name refers to an entry in the
        // workspace root, here the folder itself.
        await client.PostAsync($"/Workspace/Rename{url}?dir=folder&name=note.md&newname=renamed.md", Form(token));
        await client.PostAsync($"/Workspace/Rename{url}?name=folder&newname=moved", Form(token));
        // The new name has no extension, yet the result is offer.letter, so the original extension
        // is kept.
        await client.PostAsync($"/Workspace/Rename{url}?name=memo.letter&newname=offer", Form(token));
        Assert.True(System.IO.File.Exists(workspace.GetFullPath("moved/renamed.md")));
        Assert.True(System.IO.File.Exists(workspace.GetFullPath("offer.letter")));

        // A GET to Delete must not delete; only the POST with a token does.
        await client.GetAsync($"/Workspace/Delete{url}?dir=moved&name=renamed.md");
        Assert.True(System.IO.File.Exists(workspace.GetFullPath("moved/renamed.md")));
        await client.PostAsync($"/Workspace/Delete{url}?dir=moved&name=renamed.md", Form(token));
        Assert.False(System.IO.File.Exists(workspace.GetFullPath("moved/renamed.md")));
        var response = await client.PostAsync($"/Workspace/Delete{url}?name=moved", Form(token));
        // Deleting a folder redirects to the workspace root.
        Assert.Equal("/Workspace/Index" + url, response.Headers.Location!.ToString());
        Assert.False(Directory.Exists(workspace.GetFullPath("moved")));

        var log = await client.GetStringAsync("/Workspace/Log" + url);
        // Arrows are HTML-escaped, folder operations are marked "(dir)", and each entry records
        // the acting user's id.
        foreach (var text in new[] { "note.md -&gt; renamed.md", "rename (dir)", "folder -&gt; moved", "memo.letter -&gt; offer", "<td>delete</td><td>renamed.md", "<td>delete (dir)</td><td>moved", "<td>wstests_rename</td>" })
            Assert.Contains(text, log);
        // top=1 keeps only the newest entry, the folder delete, and drops the earlier file
        // operations.
        var top = await client.GetStringAsync("/Workspace/Log" + url + "?top=1");
        Assert.Contains("delete (dir)", top);
        Assert.DoesNotContain("renamed.md", top);
    }

    [Fact]
    public async Task MarkdownSavesAndRenders()
    {
        var (client, workspace, url) = await Member("markdown");
        await client.PostAsync("/Workspace/Create" + url, Form(("name", "readme"), ("type", "md")));
        Assert.Contains("<textarea", await client.GetStringAsync($"/Workspace/EditMarkdown{url}?name=readme.md"));

        // The body holds a heading and a pipe table; on success the response redirects to the
        // rendered view.
        var response = await client.PostAsync($"/Workspace/SaveMarkdown{url}?name=readme.md", Form(("content", "# Title\n\n| a | b |\n|---|---|\n| 1 | 2 |\n")));
        Assert.Equal($"/Workspace/Markdown{url}?name=readme.md", response.Headers.Location!.ToString());
        Assert.StartsWith("# Title", System.IO.File.ReadAllText(workspace.GetFullPath("readme.md")));
        var page = await client.GetStringAsync(response.Headers.Location!.ToString());
        // The heading gets an id derived from its text, and the pipe table is rendered as a table.
        Assert.Contains("<h1 id=\"title\">Title</h1>", page);
        Assert.Contains("<table>", page);
        Assert.Contains("/Workspace/EditMarkdown" + url + "?name=readme.md", page);
        // The editor then shows the saved source.
        Assert.Contains("# Title", await client.GetStringAsync($"/Workspace/EditMarkdown{url}?name=readme.md"));
    }

    [Fact]
    public async Task TableColumnsRowsAndXlsxExport()
    {
        var (client, workspace, url) = await Member("table");
        await client.PostAsync("/Workspace/Create" + url, Form(("name", "budget"), ("type", "table")));
        var table = $"{url}?name=budget.table";
        // Insert fields are named "col-" plus the lowercased column name.
        await client.PostAsync("/Workspace/TableAddColumn" + table, Form(("column", "Item"), ("dataType", "String")));
        await client.PostAsync("/Workspace/TableInsert" + table, Form(("col-item", "Rent")));
        // "Gone" becomes row index 1 and is deleted further down.
        await client.PostAsync("/Workspace/TableInsert" + table, Form(("col-item", "Gone")));
        await client.PostAsync("/Workspace/TableAddColumn" + table, Form(("column", "Amount"), ("dataType", "Number")));
        await client.PostAsync("/Workspace/TableAddColumn" + table, Form(("column", "Due"), ("dataType", "Date")));
        await client.PostAsync("/Workspace/TableInsert" + table, Form(("col-item", "Power, gas"), ("col-amount", "80.5"), ("col-due", "2026-12-15")));
        // sys_row_index 0 addresses the first row, and the post replaces every value in it.
        await client.PostAsync("/Workspace/TableUpdate" + table, Form(("sys_row_index", "0"), ("col-item", "Rent"), ("col-amount", "1200"), ("col-due", "2026-12-01")));
        // Deleting index 1 removes "Gone"; the response body is the table page.
        var page = await (await client.PostAsync($"/Workspace/TableDelete{table}&index=1", Form(await AppFixture.FormToken(client, "/Workspace/Table" + table)))).Content.ReadAsStringAsync();

        Assert.Contains("Amount <small class=\"text-body-secondary\">(Number)</small>", page);
        // A Date column is rendered as a date input.
        Assert.Contains("name=\"col-due\" type=\"date\" step=\"any\" value=\"2026-12-15\"", page);
        // After the delete, the remaining rows carry indexes 0 and 1.
        Assert.Contains("name=\"sys_row_index\" value=\"1\"", page);
        Assert.DoesNotContain("Gone", page);
        // The file has a header line of Name:Type pairs, then one line per row. Values are
        // percent-encoded, so "Power, gas" becomes "Power%2C%20gas" and its comma does not split
        // the column.
        Assert.Equal(["Item:String,Amount:Number,Due:Date", "Rent,1200,2026-12-01", "Power%2C%20gas,80.5,2026-12-15"], System.IO.File.ReadAllLines(workspace.GetFullPath("budget.table")));

        var export = await client.GetAsync("/Workspace/TableExport" + table);
        Assert.Equal("budget.xlsx", export.Content.Headers.ContentDisposition!.FileName);
        var sheet = new XSSFWorkbook(await export.Content.ReadAsStreamAsync()).GetSheetAt(0);
        // The header row holds the column names without their types.
        Assert.Equal(["Item", "Amount", "Due"], sheet.GetRow(0).Cells.Select(c => c.StringCellValue));
        Assert.Equal("Power, gas", sheet.GetRow(2).GetCell(0).StringCellValue);
        // Number columns export as numeric cells and Date columns as date-formatted cells, with
        // the text decoded again.
        Assert.Equal(80.5, sheet.GetRow(2).GetCell(1).NumericCellValue);
        Assert.True(DateUtil.IsCellDateFormatted(sheet.GetRow(1).GetCell(2)));
        Assert.Equal<DateTime?>(new DateTime(2026, 12, 1), sheet.GetRow(1).GetCell(2).DateCellValue);
    }

    [Fact]
    public async Task ShareLinkDownloadsWithoutSignIn()
    {
        var (client, workspace, url) = await Member("share");
        await Upload(client, url, "reports", "q1.txt", "quarter"u8.ToArray());
        var share = $"/Workspace/Share{url}?dir=reports&name=q1.txt";
        // Before any sharing exists, the Share page offers a CreateSharing link.
        Assert.Contains($"/Workspace/CreateSharing{url}?dir=reports&amp;name=q1.txt", await client.GetStringAsync(share));

        // CreateSharing redirects back to the Share page.
        Assert.Equal(share, (await client.GetAsync($"/Workspace/CreateSharing{url}?dir=reports&name=q1.txt")).Headers.Location!.ToString());
        // Exactly one sharing record exists for this workspace; its ID builds the public link.
        var sharing = MasterDatabase.Instance.SharedFiles.All().Single(s => s.WorkspaceID == workspace.ID);
        var link = new Uri(app.BaseAddress, "/Share/File/" + sharing.ID).ToString();
        var page = await client.GetStringAsync(share);
        // The page now shows the absolute link instead of the create link.
        Assert.Contains($"value=\"{link}\"", page);
        Assert.DoesNotContain("CreateSharing", page);

        var anonymous = app.NewClient();
        var file = await anonymous.GetStringAsync(link);
        Assert.Contains("q1.txt", file);
        // "quarter" is 7 bytes, shown as "7 B".
        Assert.Contains("7 B", file);
        // The shared bytes download by sharing id with no sign-in.
        Assert.Equal("quarter"u8.ToArray(), await anonymous.GetByteArrayAsync($"/Share/Download/{sharing.ID}"));
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync("/Share/File/nosuchsharing")).StatusCode);
    }

    [Fact]
    public async Task UploadScanWritesOneA4PagePerImage()
    {
        var (client, workspace, url) = await Member("scan");
        var form = new MultipartFormDataContent();
        foreach (var color in new[] { SKColors.Red, SKColors.Green })
        {
            var page = new ByteArrayContent(Jpeg(color));
            page.Headers.ContentType = new("image/jpeg");
            form.Add(page, "pages", "page.jpg");
        }
        // An empty part after the two images must be skipped, which leaves two pages.
        form.Add(new ByteArrayContent([]), "pages", "empty.jpg");
        var response = await client.PostAsync($"/Workspace/UploadScan{url}?name=scan.pdf", form);
        Assert.Equal($"/Workspace/Index{url}", response.Headers.Location!.ToString());
        using (var pdf = PdfReader.Open(workspace.GetFullPath("scan.pdf"), PdfDocumentOpenMode.Import))
        {
            Assert.Equal(2, pdf.PageCount);
            foreach (var page in pdf.Pages)
                Assert.Equal((595.0, 842.0), (Math.Round(page.Width.Point), Math.Round(page.Height.Point)));
        }
        // The log records the scan with "(scan)".
        Assert.Contains("scan.pdf (scan)", await client.GetStringAsync("/Workspace/Log" + url));

        var text = new MultipartFormDataContent { { new StringContent("not an image"), "pages", "page.txt" } };
        // A part that is not an image yields 400, and no PDF is written.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/Workspace/UploadScan{url}?name=bad.pdf", text)).StatusCode);
        Assert.False(System.IO.File.Exists(workspace.GetFullPath("bad.pdf")));
    }
}
