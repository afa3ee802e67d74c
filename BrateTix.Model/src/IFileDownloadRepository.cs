using BrateTix.Model.Auth;

namespace BrateTix.Model;

/// <summary>
/// Downloads are counted per user per day against ApplicationUser.DailyDownloadLimit.
/// </summary>
public interface IFileDownloadRepository
{
    /// <summary>
    /// Records a patch-file download for today.
    /// </summary>
    Task<bool> TryRecordDownloadAsync(string filePath);

    /// <summary>Returns today's download count and the configured daily limit for the current user.</summary>
    Task<DownloadTodayStatus> GetTodayStatusAsync();
}
