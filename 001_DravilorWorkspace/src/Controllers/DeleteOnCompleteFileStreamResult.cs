using Microsoft.AspNetCore.Mvc;

namespace Dravilor.Workspace.Controllers
{
    public class DeleteOnCompleteFileStreamResult : FileStreamResult
    {
        private readonly string _filePath;

        public DeleteOnCompleteFileStreamResult(Stream stream, string? contentType, string filePath)
            : base(stream, contentType)
        {
            _filePath = filePath;
        }

        public override async Task ExecuteResultAsync(ActionContext context)
        {
            await base.ExecuteResultAsync(context);
            // Deletes only after the stream is sent; delete failures are ignored so a finished
            // download never reports an error.
            try { System.IO.File.Delete(_filePath); } catch { }
        }
    }
}
