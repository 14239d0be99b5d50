using Dravilor.Workspace.DBCore;

namespace Dravilor.Workspace
{

  /// <summary>
  /// Log file for workspace interactions
  /// </summary>
  public class WorkspaceLog : DatabaseBase
  {
    /// <summary>
    /// One shared instance per workspace ID for the life of the process. Access locks the
    /// dictionary itself.
    /// </summary>
    static Dictionary<string, WorkspaceLog> _logs = new Dictionary<string, WorkspaceLog>();
    public DatabaseEntitySet<WorkspaceLogEntry> Entries { get; set; } = new DatabaseEntitySet<WorkspaceLogEntry>();
    /// <summary>
    /// Open workspace log
    /// </summary>
    public WorkspaceLog(string filepath) : base(filepath) { }
    /// <summary>
    /// Seed workspace log
    /// </summary>
    public override void Seed() { }
    /// <summary>
    /// Workspace log database
    /// </summary>
    public static WorkspaceLog GetLog(string workspaceID)
    {
      lock (_logs)
      {
        if (!_logs.ContainsKey(workspaceID))
        {
          // The workspace ID plus ".log" becomes the file name under AppDataPath.
          var filepath = Path.Combine(AppInit.AppDataPath, workspaceID + ".log");
          _logs.Add(workspaceID, new WorkspaceLog(filepath));
        }
        return _logs[workspaceID];
      }
    }
    /// <summary>
    /// Log action
    /// </summary>
    public static void Log(string workspaceID, string userID, string action)
    {
      // Date defaults to local time at construction, so entries carry the moment Log runs.
      var log = new WorkspaceLogEntry();
      log.Action = action;
      log.UserID = userID;
      // Insert runs outside the _logs lock.
      GetLog(workspaceID).Entries.Insert(log);
    }
  }

  /// <summary>
  /// Workspace log entry
  /// </summary>
  public class WorkspaceLogEntry : EntityBase
  {
    /// <summary>
    /// Date time of event
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Now;
    /// <summary>
    /// User ID of client doing the event
    /// </summary>
    public string UserID { get; set; } = string.Empty;
    /// <summary>
    /// Action done by user
    /// </summary>
    public string Action { get; set; } = string.Empty;
  }
}
