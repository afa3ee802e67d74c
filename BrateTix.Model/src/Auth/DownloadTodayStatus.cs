/*
 * Carries today's download count, the daily limit and whether it's reached.
 */
namespace BrateTix.Model.Auth;

public sealed class DownloadTodayStatus
{
    public int  Count        { get; set; }
    public int  Limit        { get; set; }
    public bool LimitReached { get; set; }
}
