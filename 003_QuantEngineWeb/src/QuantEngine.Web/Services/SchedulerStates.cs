/*
 * Holds the six uppercase status strings for scheduler jobs, so code can compare against one
 * shared spelling.
 */
namespace QuantEngine.Web.Services;

public static class SchedulerStates
{
    public const string Pending   = "PENDING";
    public const string Running   = "RUNNING";
    public const string Succeeded = "SUCCEEDED";
    public const string Failed    = "FAILED";
    public const string Retrying  = "RETRYING";
    public const string Blocked   = "BLOCKED";
}
