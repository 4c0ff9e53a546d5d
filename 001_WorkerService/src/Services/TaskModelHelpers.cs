/*
 * Holds the shapes of a tasks API reply, a page of tasks with an optional total count and
 * per-person recorded minutes, and turns a numeric task status into a lowercase label.
 */
namespace WorkerService.Services;

public class TasksApiResponse
{
    public int? TotalCount { get; set; }
    public TaskApiItem[]? Items { get; set; }
}

public class TaskApiItem
{
    public long TaskID { get; set; }
    public long SiteID { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public short Status { get; set; }
    public string? SiteName { get; set; }
    public int? HourlyRateCents { get; set; }
    public string? Currency { get; set; }
    public short Priority { get; set; }
    public DateTime CreationTime { get; set; }
    public DateTime Version { get; set; }
    public TaskMemberApiItem[]? Members { get; set; }
}

public class TaskMemberApiItem
{
    public long PersonID { get; set; }
    public int NumRecordedMinutes { get; set; }
}

public static class TaskStatusMapper
{
    /// <summary>
    /// Only 0, 1 and 2 have labels; any other value, such as 5 or -1, yields "unknown" rather than
    /// throwing.
    /// </summary>
    public static string MapTaskStatus(short status)
    {
        return status switch
        {
            0 => "open",
            1 => "completed",
            2 => "closed",
            _ => "unknown"
        };
    }
}
