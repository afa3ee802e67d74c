/*
 * A signed-in user's account fields, set once through init accessors and fixed afterwards, plus a
 * flag that marks a demo session.
 */
namespace BrateTix.Model.Auth;

public sealed class AuthSession
{
    public long     UserId           { get; init; }
    public string   Email            { get; init; } = string.Empty;
    public string   PasswordHash     { get; init; } = string.Empty;
    public bool     IsAdmin          { get; init; }
    public DateTime LicenseValidFrom { get; init; }
    public DateTime LicenseValidTo   { get; init; }
    public bool     IsDemo           { get; init; }
}
