using Microsoft.AspNetCore.Razor.Hosting;

// The project's views that ship compiled to C# (AspNetCoreGeneratedDocument/), registered under their paths.
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Admin_Config), "mvc.1.0.view", "/Views/Admin/Config.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_VideoConference_Index), "mvc.1.0.view", "/Views/VideoConference/Index.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCoreGeneratedDocument.Views_Workspace_Scan), "mvc.1.0.view", "/Views/Workspace/Scan.cshtml")]
