/*
 * Detects the demo login by a trimmed, case-insensitive email match; null never matches.
 */
namespace BrateTix.Model.Auth;

public static class DemoUser
{
    public const string Email = "demo";

    public static bool IsDemoEmail(string? email) =>
        string.Equals(email?.Trim(), Email, StringComparison.OrdinalIgnoreCase);
}
