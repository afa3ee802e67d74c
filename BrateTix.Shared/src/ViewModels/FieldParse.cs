using System.Globalization;

namespace BrateTix.Shared.ViewModels;

/// <summary>
/// Reads back the text that <see cref="HexFormat"/> writes. A bad or missing required field adds
/// one error line naming its label and gives null; an empty optional field is null with no error.
/// </summary>
public static class FieldParse
{
    public static long? RequireOffset(string? text, string label, IList<string> errors)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            errors.Add($"{label} is required.");
            return null;
        }

        return OptionalOffset(text, label, errors);
    }

    /// <summary>Accepts 0x hex or decimal; no sign.</summary>
    public static long? OptionalOffset(string? text, string label, IList<string> errors)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var trimmed = text.Trim();
        var parsed = trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? long.TryParse(trimmed.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value)
            : long.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        if (parsed && value >= 0)
            return value;

        errors.Add($"{label} must be an offset such as 0x1F or 31.");
        return null;
    }

    /// <summary>Accepts hex pairs with or without spaces, for example "DE AD BE EF".</summary>
    public static byte[]? RequireBytes(string? text, string label, IList<string> errors)
    {
        var hex = string.Concat((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c)));
        if (hex.Length == 0)
        {
            errors.Add($"{label} is required.");
            return null;
        }

        try
        {
            return Convert.FromHexString(hex);
        }
        catch (FormatException)
        {
            errors.Add($"{label} must be hex bytes such as DE AD.");
            return null;
        }
    }

    /// <summary>Accepts a decimal count of at least <paramref name="minimum"/>.</summary>
    public static int? RequireLength(string? text, string label, IList<string> errors, int minimum)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            errors.Add($"{label} is required.");
            return null;
        }

        if (int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value >= minimum)
            return value;

        errors.Add($"{label} must be a whole number of at least {minimum}.");
        return null;
    }
}
