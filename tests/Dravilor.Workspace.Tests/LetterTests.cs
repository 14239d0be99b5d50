/*
 * Tests letter documents end to end: creating one as a workspace file, saving its JSON model,
 * refusing models that break the rules, and exporting it as a PDF. Open gives each test a fresh
 * user, a workspace and an HTTP client with that workspace selected. The exported PDF is read back
 * with PdfSharpCore. Text is rebuilt from Tj operators through each font's ToUnicode map, and
 * images are counted from Do operators.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using Dravilor.Workspace.Models;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Content;
using PdfSharpCore.Pdf.Content.Objects;
using PdfSharpCore.Pdf.IO;

namespace Dravilor.Workspace.Tests;

[Collection("app")]
public class LetterTests(AppFixture app)
{
    /// <summary>
    /// A PNG data URL used wherever a valid image is needed.
    /// </summary>
    private const string Png = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";

    /// <summary>
    /// Uses an 8-hex-digit suffix for the user, password, email and workspace, puts the workspace
    /// in users, and checks that selecting it answers with a redirect.
    /// </summary>
    private async Task<(HttpClient Client, string Workspace, string UserId)> Open()
    {
        var suffix = Guid.NewGuid().ToString("N")[..8];
        var userId = "letter" + suffix;
        app.CreateUser(userId, "pwd-" + suffix, "users", userId + "@example.org");
        var workspace = new AppWorkspace { ID = "letters" + suffix, Name = "Letters " + suffix };
        workspace.SetGroups(["users"]);
        MasterDatabase.Instance.Workspaces.InsertOrUpdate(workspace);
        workspace.CreateDirectory(string.Empty);
        var client = await app.SignIn(userId, "pwd-" + suffix);
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Workspace/Select?id=" + workspace.ID)).StatusCode);
        return (client, workspace.ID, userId);
    }

    private static LetterTextRun Run(string text) => new() { Text = text };

    private static LetterParagraph Paragraph(params LetterTextRun[] runs) => new() { Runs = runs.ToList() };

    [Fact]
    public async Task CreatedLetterIsSavedAndReadBack()
    {
        var (client, workspace, _) = await Open();
        // Creating with type "letter" appends the ".letter" extension, and the redirect points at
        // the editor for Offer.letter.
        var create = new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = workspace, ["dir"] = "", ["name"] = "Offer", ["type"] = "letter" });
        var response = await client.PostAsync("/Workspace/Create", create);
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var editor = response.Headers.Location!.ToString();
        Assert.Contains("name=Offer.letter", editor);
        var html = await client.GetStringAsync(editor);
        // A new letter holds one page with one empty left-aligned paragraph.
        Assert.Contains("\"pages\":[{\"body\":[{\"alignment\":\"left\",\"runs\":[]}]", html);
        Assert.Contains("/js/letter.js", html);

        var letter = LetterDocument.CreateDefault();
        letter.Pages[0].Body[0] = Paragraph(new LetterTextRun { Text = "Bold red line", Bold = true, Color = "#ff0000", FontFamily = "Georgia", FontSize = 18 });
        letter.Pages.Add(new LetterPage { Body = { Paragraph(Run("Second page")) }, Images = { new LetterImage { DataUrl = Png, X = 20, Y = 100, Width = 30, Height = 30 } } });
        response = await client.PostAsJsonAsync($"/Workspace/SaveLetter/{workspace}?name=Offer.letter", letter);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        html = await client.GetStringAsync(editor);
        // Saved runs come back as camelCase JSON with every property, including defaults such as
        // italic false.
        Assert.Contains("{\"text\":\"Bold red line\",\"fontFamily\":\"Georgia\",\"fontSize\":18,\"bold\":true,\"italic\":false,\"underline\":false,\"color\":\"#ff0000\"}", html);
        Assert.Contains("Second page", html);
        Assert.Contains(Png, html);

        // Creating the same name again gives 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync("/Workspace/Create", create)).StatusCode);
    }

    [Fact]
    public async Task InvalidLettersAreRefusedAndNotWritten()
    {
        var (client, workspace, _) = await Open();
        // The saved file lives under App_Data/<workspace>. Its text is kept so the end of the test
        // can show that no refused save touched it.
        var path = Path.Combine(app.ContentRoot, "App_Data", workspace, "Refused.letter");
        await client.PostAsync("/Workspace/Create", new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = workspace, ["name"] = "Refused", ["type"] = "letter" }));
        var saved = await File.ReadAllTextAsync(path);

        // Each case breaks one rule: a named colour, a non-hex digit, an unlisted font, size 80,
        // justify alignment, a GIF, or no pages. An image at X 190 with width 30 reaches 220 and
        // one at Y 280 with height 30 reaches 310, while X 20 and Y 100 pass elsewhere; a header
        // image at Y 100 is refused where Y 5 is accepted.
        var cases = new Action<LetterDocument>[]
        {
            letter => letter.Pages[0].Body[0].Runs.Add(new LetterTextRun { Color = "red" }),
            letter => letter.Pages[0].Body[0].Runs.Add(new LetterTextRun { Color = "#12345g" }),
            letter => letter.Header[0].Runs.Add(new LetterTextRun { FontFamily = "Comic Sans MS" }),
            letter => letter.Footer[0].Runs.Add(new LetterTextRun { FontSize = 80 }),
            letter => letter.Pages[0].Body[0].Alignment = "justify",
            letter => letter.Pages[0].Images.Add(new LetterImage { DataUrl = Png, X = 190, Y = 100, Width = 30, Height = 30 }),
            letter => letter.Pages[0].Images.Add(new LetterImage { DataUrl = Png, X = 20, Y = 280, Width = 10, Height = 30 }),
            letter => letter.HeaderImages.Add(new LetterImage { DataUrl = Png, X = 20, Y = 100, Width = 10, Height = 10 }),
            letter => letter.Pages[0].Images.Add(new LetterImage { DataUrl = "data:image/gif;base64,R0lGODlhAQABAAAAACw=", X = 20, Y = 100, Width = 10, Height = 10 }),
            letter => letter.Pages.Clear(),
        };
        foreach (var spoil in cases)
        {
            var letter = LetterDocument.CreateDefault();
            spoil(letter);
            var response = await client.PostAsJsonAsync($"/Workspace/SaveLetter/{workspace}?name=Refused.letter", letter);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("The letter document is invalid.", await response.Content.ReadAsStringAsync());
        }
        Assert.Equal(saved, await File.ReadAllTextAsync(path));
    }

    [Fact]
    public async Task ExportFillsPlaceholdersAndRepeatsHeaderAndFooterOnEveryPage()
    {
        var (client, workspace, userId) = await Open();
        // Header and footer use $page, $pages, $title, $username, $usermail and $date_de. In the
        // body, "$user" in a bold run followed by "name" in a plain run must still be filled as
        // $username, giving "Dear <id> Name".
        var letter = new LetterDocument
        {
            Header = { Paragraph(Run("Page $page of $pages - $title")) },
            Footer = { Paragraph(Run("$username <$usermail> $date_de")) },
            HeaderImages = { new LetterImage { DataUrl = Png, X = 20, Y = 5, Width = 10, Height = 10 } },
            Pages =
            {
                new LetterPage { Body = { Paragraph(Run("Dear "), new LetterTextRun { Text = "$user", Bold = true }, Run("name")) } },
                new LetterPage { Body = { Paragraph(Run("Second page body")) } }
            }
        };
        var response = await client.PostAsJsonAsync($"/Workspace/ExportLetterPdf/{workspace}?name=Quote.letter", letter);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/pdf", response.Content.Headers.ContentType!.MediaType);
        // The PDF file name is the letter name with its extension replaced.
        Assert.Equal("Quote.pdf", response.Content.Headers.ContentDisposition!.FileName);

        using var pdf = PdfReader.Open(new MemoryStream(await response.Content.ReadAsByteArrayAsync()), PdfDocumentOpenMode.ReadOnly);
        Assert.Equal(2, pdf.PageCount);
        var name = userId + " Name";
        // Both pages must show their own page number, the title without extension, the footer with
        // a dd.mm.yyyy date, and exactly one image, the repeated header image.
        for (var index = 0; index < 2; index++)
        {
            var (text, images) = ReadPage(pdf.Pages[index]);
            Assert.Contains($"Page {index + 1} of 2 - Quote", text);
            Assert.Matches($"{name} <{userId}@example.org> \\d\\d\\.\\d\\d\\.\\d{{4}}", text);
            Assert.Equal(1, images);
        }
        Assert.Contains($"Dear {name}", ReadPage(pdf.Pages[0]).Text);
        Assert.Contains("Second page body", ReadPage(pdf.Pages[1]).Text);
    }

    /// <summary>
    /// Tf switches the current font and reloads its glyph map. Tj strings are read as 2-byte
    /// big-endian glyph ids, so bytes 0x00 0x2A give glyph 42, which is mapped to its character. Do
    /// counts each drawn object.
    /// </summary>
    private static (string Text, int Images) ReadPage(PdfPage page)
    {
        var fonts = page.Resources.Elements.GetDictionary("/Font")!;
        var text = new StringBuilder();
        var images = 0;
        Dictionary<int, char> map = [];
        foreach (var op in ContentReader.ReadContent(page).OfType<COperator>())
        {
            if (op.OpCode.Name == "Tf")
                map = ToUnicode(fonts.Elements.GetDictionary(((CName)op.Operands[0]).Name)!);
            else if (op.OpCode.Name == "Tj")
                text.Append(((CString)op.Operands[0]).Value.Chunk(2).Select(glyph => map[glyph[0] << 8 | glyph[1]]).ToArray());
            else if (op.OpCode.Name == "Do")
                images++;
        }
        return (text.ToString(), images);
    }

    /// <summary>
    /// Decodes the font's ToUnicode CMap stream as ASCII and reads each
    /// "&lt;first&gt;&lt;last&gt;&lt;unicode&gt;" range of 4-digit hex values. Every glyph in the
    /// range maps to the start code plus its offset, so &lt;0003&gt;&lt;0005&gt;&lt;0041&gt; gives
    /// 3→A, 4→B, 5→C.
    /// </summary>
    private static Dictionary<int, char> ToUnicode(PdfDictionary font)
    {
        var cmap = Encoding.ASCII.GetString(font.Elements.GetDictionary("/ToUnicode")!.Stream.UnfilteredValue);
        var map = new Dictionary<int, char>();
        foreach (Match range in Regex.Matches(cmap, "<(\\w{4})><(\\w{4})><(\\w{4})>"))
        {
            int first = Convert.ToInt32(range.Groups[1].Value, 16), last = Convert.ToInt32(range.Groups[2].Value, 16), unicode = Convert.ToInt32(range.Groups[3].Value, 16);
            for (var glyph = first; glyph <= last; glyph++)
                map[glyph] = (char)(unicode + glyph - first);
        }
        return map;
    }
}
