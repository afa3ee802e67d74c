/*
 * One recorded download: which user fetched which file path, and when.
 */
namespace BrateTix.Model.Auth;

public sealed class FileDownload
{
    public long     Id       { get; set; }
    public long     UserId   { get; set; }
    public string   FilePath { get; set; } = string.Empty;
    public DateTime Moment   { get; set; }
}
