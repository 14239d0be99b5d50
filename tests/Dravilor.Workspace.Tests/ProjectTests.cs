/*
 * Drives the workspace project editors end to end over HTTP. Each test gets its own workspace and
 * signed-in clients, creates a project, and opens it to receive a lock token. The token travels in
 * the X-Project-Lock header on saves and uploads, and in a form on release. Results are checked
 * both through response status codes and by reading the workspace files directly. Helper methods
 * build requests and synthetic WAV data, so each test reads as a sequence of editor actions and
 * expected outcomes.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dravilor.Workspace.Models;

namespace Dravilor.Workspace.Tests;

[Collection("app")]
public class ProjectTests(AppFixture app)
{
    private static AppWorkspace NewWorkspace()
    {
        // A random ten-hex-digit suffix keeps tests in the shared app collection from colliding on
        // workspace IDs.
        var workspace = new AppWorkspace { ID = "proj" + Guid.NewGuid().ToString("N")[..10], Name = "Projects" };
        workspace.SetGroups(["users"]);
        MasterDatabase.Instance.Workspaces.InsertOrUpdate(workspace);
        // The workspace root folder must exist before Create can place projects in it.
        workspace.CreateDirectory(string.Empty);
        return workspace;
    }

    /// <summary>
    /// Creates the user with password "pwd-" plus the ID, signs in, and selects the workspace,
    /// which must answer with a redirect. The returned client keeps that session and selection for
    /// later calls.
    /// </summary>
    private async Task<HttpClient> User(AppWorkspace workspace, string? id = null)
    {
        id ??= "proj" + Guid.NewGuid().ToString("N")[..10];
        app.CreateUser(id, "pwd-" + id);
        var client = await app.SignIn(id, "pwd-" + id);
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/Workspace/Select?id=" + workspace.ID)).StatusCode);
        return client;
    }

    /// <summary>
    /// Only name is URL-escaped; id and dir are inserted as given, so callers pass plain values
    /// such as "sub".
    /// </summary>
    private static string Url(string action, AppWorkspace workspace, string name, string dir = "") =>
        $"/Workspace/{action}?id={workspace.ID}&dir={dir}&name={Uri.EscapeDataString(name)}";

    /// <summary>
    /// type picks what is created ("exap", "exmip" or "dir"). The tests then open "song" created as
    /// "exap" under the name "song.exap".
    /// </summary>
    private static async Task Create(HttpClient client, AppWorkspace workspace, string type, string name, string dir = "")
    {
        var response = await client.PostAsync("/Workspace/Create", new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = workspace.ID, ["dir"] = dir, ["name"] = name, ["type"] = type }));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
    }

    /// <summary>
    /// Open answers with a redirect that is followed by hand, and the editor page must load with
    /// 200. Its HTML is returned so callers can read the lock token or the lock-holder notice.
    /// </summary>
    private static async Task<string> Open(HttpClient client, AppWorkspace workspace, string name, string dir = "")
    {
        var redirect = await client.GetAsync(Url("Open", workspace, name, dir));
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        var response = await client.GetAsync(redirect.Headers.Location);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Yields an empty string when the page carries no token, as on the page shown to a user who
    /// does not hold the lock.
    /// </summary>
    private static string Token(string html) => Regex.Match(html, "data-token=\"([0-9a-f]+)\"").Groups[1].Value;

    private static Task<HttpResponseMessage> Send(HttpClient client, string url, HttpContent content, string token)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        // The server compares this header with the current lock; the tests expect 409 Conflict for
        // a stale or wrong token.
        request.Headers.Add("X-Project-Lock", token);
        return client.SendAsync(request);
    }

    private static Task<HttpResponseMessage> Release(HttpClient client, AppWorkspace workspace, string name, string token, string dir = "") =>
        client.PostAsync(Url("ReleaseProject", workspace, name, dir), new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token }));

    private static Task<HttpResponseMessage> SaveAudio(HttpClient client, AppWorkspace workspace, string name, string token, AudioProject project) =>
        Send(client, Url("SaveAudioProject", workspace, name), JsonContent.Create(project), token);

    private static Task<HttpResponseMessage> Upload(HttpClient client, string url, string token, byte[] data, string fileName)
    {
        var file = new ByteArrayContent(data);
        file.Headers.ContentType = new("audio/wav");
        // Every upload claims a duration of 1 through the query string, whatever the WAV length.
        return Send(client, url + "&duration=1", new MultipartFormDataContent { { file, "file", fileName } }, token);
    }

    private static Task<HttpResponseMessage> SaveMidi(HttpClient client, AppWorkspace workspace, string token, MidiProject project, byte[] wav) =>
        Send(client, Url("SaveMidiProject", workspace, "beat.exmip"), new MultipartFormDataContent
        {
            { new StringContent(JsonSerializer.Serialize(project, JsonSerializerOptions.Web)), "projectJson" },
            { new ByteArrayContent(wav), "output", "output.wav" }
        }, token);

    /// <summary>
    /// Builds a canonical 44-byte-header PCM WAV: stereo, 16-bit, 44100 Hz. The byte rate is 44100
    /// × 2 channels × 2 bytes = 176400 and the block align is 4. The data size is frames × 4 and
    /// the RIFF size adds 36 for the rest of the header. For example, Wav(100, 7) is 444 bytes
    /// holding 200 samples of value 7.
    /// </summary>
    private static byte[] Wav(int frames, short sample)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        writer.Write(36 + frames * 4);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)2);
        writer.Write(44100);
        writer.Write(176400);
        writer.Write((short)4);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(frames * 4);
        for (var i = 0; i < frames * 2; i++)
            writer.Write(sample);
        return stream.ToArray();
    }

    /// <summary>
    /// CreateDefault already provides track 0, so the added clip track is Tracks[1]. The clip spans
    /// the full source duration with no offset.
    /// </summary>
    private static AudioProject WithClip(AudioProjectSource source)
    {
        var project = AudioProject.CreateDefault("song");
        project.Sources.Add(source);
        project.Tracks.Add(new AudioProjectTrack { Name = "One", Clips = { new AudioProjectClip { SourceId = source.Id, Duration = source.Duration } } });
        return project;
    }

    [Fact]
    public async Task SecondUserSeesTheLockTakesOverAndTheFirstSaveIsRefused()
    {
        var workspace = NewWorkspace();
        var firstId = "proj" + Guid.NewGuid().ToString("N")[..10];
        var first = await User(workspace, firstId);
        var second = await User(workspace);
        await Create(first, workspace, "exap", "song");
        var editor = await Open(first, workspace, "song.exap");
        Assert.Contains("/js/audio-project.js", editor);
        var firstToken = Token(editor);
        // Reopening by the same user issues a new token, and saving with the old one is then
        // refused with 409.
        var reloaded = Token(await Open(first, workspace, "song.exap"));
        Assert.NotEqual(firstToken, reloaded);
        Assert.Equal(HttpStatusCode.Conflict, (await SaveAudio(first, workspace, "song.exap", firstToken, AudioProject.CreateDefault("song"))).StatusCode);
        firstToken = reloaded;
        Assert.NotEmpty(firstToken);

        // The second user sees who holds the lock (the display name "{id} Name") and gets no token
        // of their own.
        var locked = await Open(second, workspace, "song.exap");
        Assert.Contains($"<strong>{firstId} Name</strong>", locked);
        Assert.DoesNotContain("data-token", locked);
        var form = new Dictionary<string, string> { ["id"] = workspace.ID, ["dir"] = "", ["name"] = "song.exap" };
        // The hidden expectedToken must equal the holder's current token, so the takeover targets
        // exactly that lock.
        form["expectedToken"] = Regex.Match(locked, "name=\"expectedToken\" value=\"([0-9a-f]+)\"").Groups[1].Value;
        form["__RequestVerificationToken"] = AppFixture.AntiforgeryToken(locked);
        Assert.Equal(firstToken, form["expectedToken"]);
        var takeOver = await second.PostAsync("/Workspace/TakeOverProject", new FormUrlEncodedContent(form));
        Assert.Equal(HttpStatusCode.OK, takeOver.StatusCode);
        var secondToken = Token(await takeOver.Content.ReadAsStringAsync());
        // Taking over answers with the editor page itself, carrying a fresh token for the second
        // user.
        Assert.NotEqual(firstToken, secondToken);

        var project = AudioProject.CreateDefault("song");
        project.Bpm = 90;
        // The first user's token no longer matches after the takeover, so both saving and
        // releasing must leave the project untouched. Release still answers 204, and the second
        // user's save afterwards proves the lock stayed theirs.
        Assert.Equal(HttpStatusCode.Conflict, (await SaveAudio(first, workspace, "song.exap", firstToken, project)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Release(first, workspace, "song.exap", firstToken)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await SaveAudio(second, workspace, "song.exap", secondToken, project)).StatusCode);
        // The BPM is read back from the saved file on disk to confirm the second user's save
        // landed.
        Assert.Equal(90, JsonSerializer.Deserialize<AudioProject>(File.ReadAllText(workspace.GetFullPath("song.exap")), JsonSerializerOptions.Web)!.Bpm);
    }

    [Fact]
    public async Task SaveRefusesAnInvalidAudioProject()
    {
        var workspace = NewWorkspace();
        var client = await User(workspace);
        await Create(client, workspace, "exap", "song");
        var token = Token(await Open(client, workspace, "song.exap"));
        var before = File.ReadAllText(workspace.GetFullPath("song.exap"));

        // BPM 5 is expected to be out of range.
        var tooSlow = AudioProject.CreateDefault("song");
        tooSlow.Bpm = 5;
        var noMetronomeFirst = AudioProject.CreateDefault("song");
        // Inserting a track before the default first track is refused.
        noMetronomeFirst.Tracks.Insert(0, new AudioProjectTrack { Name = "One" });
        var clipTooLong = WithClip(new AudioProjectSource { Id = "s", FileName = "s.wav", Duration = 1 });
        // An offset of 0.5 plus a duration of 1 reaches 1.5 s into a 1 s source.
        clipTooLong.Tracks[1].Clips[0].SourceOffset = 0.5;
        var unknownSource = WithClip(new AudioProjectSource { Id = "s", FileName = "s.wav", Duration = 1 });
        // The clip points to a source ID that is not in Sources.
        unknownSource.Tracks[1].Clips[0].SourceId = "other";
        foreach (var project in new[] { tooSlow, noMetronomeFirst, clipTooLong, unknownSource })
            Assert.Equal(HttpStatusCode.BadRequest, (await SaveAudio(client, workspace, "song.exap", token, project)).StatusCode);
        // None of the four refused saves may change the stored file.
        Assert.Equal(before, File.ReadAllText(workspace.GetFullPath("song.exap")));
    }

    [Fact]
    public async Task UploadedSourceIsKeptAndOneNoLongerReferencedIsRemovedOnSave()
    {
        var workspace = NewWorkspace();
        var client = await User(workspace);
        await Create(client, workspace, "exap", "song");
        var token = Token(await Open(client, workspace, "song.exap"));
        var url = Url("UploadAudioSource", workspace, "song.exap");
        // An upload with a wrong token is refused before anything is stored.
        Assert.Equal(HttpStatusCode.Conflict, (await Upload(client, url, "wrong", Wav(10, 1), "a.wav")).StatusCode);
        var kept = (await (await Upload(client, url, token, Wav(100, 7), "kept.wav")).Content.ReadFromJsonAsync<AudioProjectSource>())!;
        var dropped = (await (await Upload(client, url, token, Wav(100, 9), "dropped.wav")).Content.ReadFromJsonAsync<AudioProjectSource>())!;
        Assert.Equal("kept.wav", kept.Name);
        // The duration of 1 comes from the query parameter; 100 frames at 44100 Hz would be far
        // shorter.
        Assert.Equal(1, kept.Duration);
        // Uploaded media is stored in a sibling folder named after the project plus ".data".
        var data = workspace.GetFullPath("song.exap.data");
        Assert.True(File.Exists(Path.Combine(data, dropped.FileName)));

        Assert.Equal(HttpStatusCode.NoContent, (await SaveAudio(client, workspace, "song.exap", token, WithClip(kept))).StatusCode);
        // Saving a project that references only kept removes the unreferenced dropped file from
        // the data folder.
        Assert.Equal([kept.FileName], Directory.GetFiles(data).Select(Path.GetFileName));
        Assert.Equal(Wav(100, 7), await client.GetByteArrayAsync(Url("AudioSource", workspace, "song.exap") + "&source=" + kept.FileName));
    }

    [Fact]
    public async Task SavedMidiRenderIsAddedToAnAudioProjectAndRefreshedWhenItChanges()
    {
        var workspace = NewWorkspace();
        var client = await User(workspace);
        await Create(client, workspace, "exmip", "beat");
        var midiToken = Token(await Open(client, workspace, "beat.exmip"));
        var row = (await (await Upload(client, Url("UploadMidiSample", workspace, "beat.exmip"), midiToken, Wav(100, 3), "kick.wav")).Content.ReadFromJsonAsync<MidiProjectRow>())!;
        // Steps 0 and 32 are set, and only step 32 gets a weight of 0.5.
        row.Steps = [0, 32];
        row.StepWeights[32] = 0.5;
        var midi = MidiProject.CreateDefault("beat");
        midi.Rows.Add(row);
        // 88200 frames at 44100 Hz is exactly 2 s; one frame fewer makes the render fail its
        // length check with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await SaveMidi(client, workspace, midiToken, midi, Wav(88199, 1))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await SaveMidi(client, workspace, midiToken, midi, Wav(88200, 1))).StatusCode);
        // The data folder now holds two files: the uploaded sample and the saved render.
        Assert.Equal(2, Directory.GetFiles(workspace.GetFullPath("beat.exmip.data")).Length);

        await Create(client, workspace, "exap", "song");
        var token = Token(await Open(client, workspace, "song.exap"));
        // Lists MIDI projects that can feed this audio project, and beat.exmip is reported as
        // already rendered.
        var list = JsonDocument.Parse(await client.GetStringAsync(Url("MidiProjectsForAudio", workspace, "song.exap"))).RootElement;
        Assert.Equal("beat.exmip", list[0].GetProperty("path").GetString());
        Assert.True(list[0].GetProperty("rendered").GetBoolean());
        var add = await Send(client, Url("AddMidiSource", workspace, "song.exap"), new FormUrlEncodedContent(new Dictionary<string, string> { ["midiPath"] = "beat.exmip" }), token);
        var source = (await add.Content.ReadFromJsonAsync<AudioProjectSource>())!;
        // The added source takes the render's length: 88200 frames, which is 2 s.
        Assert.Equal(2, source.Duration);
        var project = WithClip(source);
        // A second track reuses the same source for a 1 s clip starting at 1 s.
        project.Tracks.Add(new AudioProjectTrack { Name = "Two", Clips = { new AudioProjectClip { SourceId = source.Id, Start = 1, Duration = 1 } } });
        Assert.Equal(HttpStatusCode.NoContent, (await SaveAudio(client, workspace, "song.exap", token, project)).StatusCode);
        // Releasing the audio project lets the later Open rebuild it after the MIDI project
        // changes.
        Assert.Equal(HttpStatusCode.NoContent, (await Release(client, workspace, "song.exap", token)).StatusCode);

        midi.Bars = 2;
        // Two bars need a 176400-frame render, which is 4 s.
        Assert.Equal(HttpStatusCode.NoContent, (await SaveMidi(client, workspace, midiToken, midi, Wav(176400, 2))).StatusCode);
        // Opening the audio project refreshes its MIDI-derived source from the new render.
        await Open(client, workspace, "song.exap");
        var refreshed = JsonSerializer.Deserialize<AudioProject>(File.ReadAllText(workspace.GetFullPath("song.exap")), JsonSerializerOptions.Web)!.Sources.Single();
        // Both tracks share one source, whose duration and hash both change while its file name
        // stays the same.
        Assert.Equal(4, refreshed.Duration);
        Assert.NotEqual(source.MidiOutputHash, refreshed.MidiOutputHash);
        // The copy inside the audio project's data folder now holds the new render bytes.
        Assert.Equal(Wav(176400, 2), File.ReadAllBytes(workspace.GetFullPath("song.exap.data/" + source.FileName)));
    }

    [Fact]
    public async Task ExportAndImportRoundTripAProjectWithItsMedia()
    {
        var workspace = NewWorkspace();
        var client = await User(workspace);
        await Create(client, workspace, "exap", "song");
        var token = Token(await Open(client, workspace, "song.exap"));
        var source = (await (await Upload(client, Url("UploadAudioSource", workspace, "song.exap"), token, Wav(100, 5), "a.wav")).Content.ReadFromJsonAsync<AudioProjectSource>())!;
        Assert.Equal(HttpStatusCode.NoContent, (await SaveAudio(client, workspace, "song.exap", token, WithClip(source))).StatusCode);

        var archive = await client.GetByteArrayAsync(Url("Download", workspace, "song.exap"));
        using (var zip = new ZipArchive(new MemoryStream(archive)))
            Assert.Equal(["project.json", "data/", "data/" + source.FileName], zip.Entries.Select(entry => entry.FullName));
        // Uploading the archive under a new .exap name unpacks it into a project and its .data
        // folder.
        var upload = await client.PostAsync($"/Workspace/Upload?id={workspace.ID}&name=copy.exap", new MultipartFormDataContent { { new ByteArrayContent(archive), "file", "copy.exap" } });
        Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
        Assert.Contains("/js/audio-project.js", await Open(client, workspace, "copy.exap"));
        Assert.Equal(File.ReadAllText(workspace.GetFullPath("song.exap")), File.ReadAllText(workspace.GetFullPath("copy.exap")));
        Assert.Equal(Wav(100, 5), File.ReadAllBytes(workspace.GetFullPath("copy.exap.data/" + source.FileName)));

        var missing = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable, and closing the archive first writes its
        // central directory before ToArray reads the bytes.
        using (var zip = new ZipArchive(missing, ZipArchiveMode.Create, true))
            using (var entry = zip.CreateEntry("project.json").Open())
                entry.Write(File.ReadAllBytes(workspace.GetFullPath("song.exap")));
        var refused = await client.PostAsync($"/Workspace/Upload?id={workspace.ID}&name=broken.exap", new MultipartFormDataContent { { new ByteArrayContent(missing.ToArray()), "file", "broken.exap" } });
        // The archive's project references media that the archive lacks, so the import is refused
        // and no project file is written.
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.False(File.Exists(workspace.GetFullPath("broken.exap")));
    }

    [Fact]
    public async Task DeleteAndRenameRefuseAProjectBeingEditedAndItsFolder()
    {
        var workspace = NewWorkspace();
        var client = await User(workspace);
        await Create(client, workspace, "dir", "sub");
        await Create(client, workspace, "exmip", "beat", "sub");
        var token = Token(await Open(client, workspace, "beat.exmip", "sub"));
        // FormToken returns the anti-forgery field name and value from the workspace index page.
        var (field, value) = await AppFixture.FormToken(client, "/Workspace/Index/" + workspace.ID);
        // A local function builds a new form content object for every request.
        FormUrlEncodedContent Form() => new([KeyValuePair.Create(field, value)]);
        // Deleting or renaming either the open project or the folder that contains it must answer
        // 409 Conflict.
        foreach (var url in new[] { Url("Delete", workspace, "beat.exmip", "sub"), Url("Rename", workspace, "beat.exmip", "sub") + "&newname=x", Url("Delete", workspace, "sub"), Url("Rename", workspace, "sub") + "&newname=x" })
            Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync(url, Form())).StatusCode);
        Assert.True(File.Exists(workspace.GetFullPath("sub/beat.exmip")));

        // Once the lock is released, deleting the project redirects and removes both the project
        // file and its .data folder.
        Assert.Equal(HttpStatusCode.NoContent, (await Release(client, workspace, "beat.exmip", token, "sub")).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await client.PostAsync(Url("Delete", workspace, "beat.exmip", "sub"), Form())).StatusCode);
        Assert.False(File.Exists(workspace.GetFullPath("sub/beat.exmip")));
        Assert.False(Directory.Exists(workspace.GetFullPath("sub/beat.exmip.data")));
    }
}
