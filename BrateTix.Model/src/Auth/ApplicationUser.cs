/*
 * Holds one application account: login email, password hash, a license validity window, an admin
 * flag and a daily download cap that defaults to three.
 */
namespace BrateTix.Model.Auth;

public sealed class ApplicationUser
{
    public long     Id                { get; set; }
    public string   Email             { get; set; } = string.Empty;
    public string   PasswordHash      { get; set; } = string.Empty;
    public DateTime LicenseValidFrom  { get; set; }
    public DateTime LicenseValidTo    { get; set; }
    public bool     IsAdmin           { get; set; }
    /// <summary>Maximum patch-file downloads allowed per day.</summary>
    public int      DailyDownloadLimit { get; set; } = 3;
}
