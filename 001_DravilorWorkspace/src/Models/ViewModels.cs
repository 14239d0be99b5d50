/*
 * View models for the error page, which shows the request id only when it is non-empty, and for
 * the app overview.
 */
namespace Dravilor.Workspace.Models
{
    public class ErrorViewModel
    {
        public string? RequestId { get; set; }

        public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
    }

    public record AppOverviewViewModel(List<AppWorkspace> Workspaces, List<AppGroup> Groups);
}
