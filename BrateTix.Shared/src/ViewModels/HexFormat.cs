namespace BrateTix.Shared.ViewModels;

/// <summary>
/// Text forms of the operation fields: offsets as 0x hex, lengths in decimal, bytes as
/// space-separated hex pairs and an absent optional value as empty text. <see cref="FieldParse"/>
/// reads them back.
/// </summary>
public static class HexFormat
{
    public static string FormatOffset(long offset) => "0x" + offset.ToString("X");

    public static string FormatNullableOffset(long? offset) =>
        offset is null ? string.Empty : FormatOffset(offset.Value);

    public static string FormatBytes(byte[] bytes) => string.Join(' ', bytes.Select(b => b.ToString("X2")));

    public static string FormatLength(int length) => length.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
