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
            try
            {
                await base.ExecuteResultAsync(context);
            }
            finally
            {
                // Deletes once the stream is sent or the send failed; delete failures are ignored so a
                // finished download never reports an error.
                try { System.IO.File.Delete(_filePath); } catch { }
            }
        }
    }
}
