/*
 * Command-line walkthrough of the API client, given a server url, user and password. It logs in,
 * lists the workspaces, then works in the first workspace. There it creates a directory, uploads
 * 200000 random bytes with progress and lists the directory. It downloads and compares the bytes,
 * then copies, moves and deletes a file and deletes the directory. Returns 1 on missing arguments,
 * a refused login or no workspaces, else 0.
 */
using Dravilor.Workspace.Api;

if (args.Length < 3)
{
    Console.WriteLine("Usage: dotnet run -- <server url> <user> <password>");
    return 1;
}

var client = new ApiClient(args[0]);
var login = await client.Login(args[1], args[2]);
if (login == null)
{
    Console.WriteLine("Login refused");
    return 1;
}
// Login returns null when refused and "OK" when done. Any other value is passed to Login2FA
// together with the code typed in.
if (login != "OK")
{
    Console.Write("Code from the login mail: ");
    var code = Console.ReadLine()?.Trim() ?? "";
    Console.WriteLine("Login2FA: " + await client.Login2FA(login, code));
}
Console.WriteLine("CheckAuth: " + await client.CheckAuth());

var workspaces = await client.GetWorkspaces();
if (workspaces == null || workspaces.Workspaces.Count == 0)
{
    Console.WriteLine("No workspaces");
    return 1;
}
foreach (var info in workspaces.Workspaces)
    Console.WriteLine($"Workspace {info.ID} ({info.Name}), groups {string.Join(",", info.Groups)}");
var ws = workspaces.Workspaces[0].ID;

Console.WriteLine("CreateDirectory example: " + await client.CreateDirectory(ws, "example"));

var data = new byte[200000];
Random.Shared.NextBytes(data);
using (var upload = new MemoryStream(data))
    Console.WriteLine("UploadFile example/data.bin: " + await client.UploadFile(ws, "example/data.bin", upload,
        (sent, total) => Console.WriteLine($"  sent {sent} of {total} bytes")));

var dir = await client.GetDirectoryContent(ws, "example");
Console.WriteLine("Listing of " + dir?.Directory + ":");
foreach (var file in dir?.Files ?? new())
    Console.WriteLine($"  {file.Name} {file.Size} bytes, modified {new DateTime(file.ModifiedUtc, DateTimeKind.Utc):u}");

using (var download = new MemoryStream())
{
    var ok = await client.GetFileContent(ws, "example/data.bin", download);
    Console.WriteLine($"GetFileContent: {ok}, {download.Length} bytes, same as uploaded: {download.ToArray().SequenceEqual(data)}");
}

Console.WriteLine("CopyFile to copy.bin: " + await client.CopyFile(ws, "example/data.bin", "example/copy.bin"));
Console.WriteLine("MoveFile copy.bin to moved.bin: " + await client.MoveFile(ws, "example/copy.bin", "example/moved.bin"));
// An empty list is printed if the listing comes back null.
Console.WriteLine("Files now: " + string.Join(", ", (await client.GetDirectoryContent(ws, "example"))?.Files.Select(f => f.Name) ?? []));
Console.WriteLine("DeleteFile moved.bin: " + await client.DeleteFile(ws, "example/moved.bin"));
Console.WriteLine("DeleteDirectory example: " + await client.DeleteDirectory(ws, "example"));
return 0;
