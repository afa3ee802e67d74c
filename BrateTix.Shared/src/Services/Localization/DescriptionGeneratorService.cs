/*
 * Turns each PatchOperation into one localized sentence. The operation's concrete type picks a
 * resource key, whose placeholders are filled with counts, hex offsets and hex bytes from
 * HexFormat. Byte units go through IPluralizeService, so a count of one and a count of four get
 * different words. A type without a case falls back to OperationType_Unsupported, filled with the
 * type's name.
 */
using System.Collections.Generic;
using System.Linq;
using BrateTix.Model;
using BrateTix.Shared.ViewModels;

namespace BrateTix.Shared.Services.Localization;

/// <summary>
/// One line per operation in the current language, for example "Write 4 bytes at 0x10".
/// </summary>
public sealed class DescriptionGeneratorService(IPluralizeService pluralize) : IDescriptionGeneratorService
{
    /// <summary>
    /// Gives exactly one string per operation, in input order. RefreshState relies on this when it
    /// reads element 0 for a one-item list.
    /// </summary>
    public IReadOnlyList<string> Generate(IReadOnlyList<PatchOperation> operations) =>
        operations.Select(Describe).ToList();

    /// <summary>
    /// CopyBlock counts its source range inclusively: SourceStart 0x10 and SourceEnd 0x1F give 16
    /// bytes. AssertFileSize shows "-" for a missing bound.
    /// </summary>
    private string Describe(PatchOperation operation) => operation switch
    {
        FillOperation f => LocalizationService.Format("Description_Fill",
            f.Length, Bytes(f.Length), HexFormat.FormatOffset(f.Offset), HexFormat.FormatBytes(f.Pattern)),
        FillRangeOperation r => LocalizationService.Format("Description_FillRange",
            HexFormat.FormatOffset(r.StartOffset), HexFormat.FormatOffset(r.EndOffset), HexFormat.FormatBytes(r.Pattern)),
        WriteOperation w => LocalizationService.Format("Description_Write",
            w.Data.Length, Bytes(w.Data.Length), HexFormat.FormatOffset(w.Offset)),
        AssertBytesOperation a => LocalizationService.Format("Description_AssertBytes",
            a.Expected.Length, Bytes(a.Expected.Length), HexFormat.FormatOffset(a.Offset)),
        AssertFileSizeOperation s => LocalizationService.Format("Description_AssertFileSize",
            s.Min?.ToString() ?? "-", s.Max?.ToString() ?? "-"),
        ReplaceByValueOperation v => LocalizationService.Format(v.ReplaceAll ? "Description_ReplaceAll" : "Description_ReplaceFirst",
            HexFormat.FormatBytes(v.OldBytes), HexFormat.FormatBytes(v.NewBytes)),
        CopyBlockOperation c => LocalizationService.Format("Description_CopyBlock",
            c.SourceEnd - c.SourceStart + 1, Bytes(c.SourceEnd - c.SourceStart + 1),
            HexFormat.FormatOffset(c.SourceStart), HexFormat.FormatOffset(c.TargetOffset)),
        ReadBytesOperation b => LocalizationService.Format("Description_ReadBytes",
            b.Length, Bytes(b.Length), HexFormat.FormatOffset(b.Offset)),
        AssertAsciiPhraseOperation p => LocalizationService.Format(
            p.ShouldExist ? "Description_PhrasePresent" : "Description_PhraseAbsent", p.Phrase),
        _ => LocalizationService.Format("OperationType_Unsupported", operation.GetType().Name),
    };

    /// <summary>
    /// The count is passed unchanged. With PluralizeService, only 1 takes Unit_Byte.
    /// </summary>
    private string Bytes(long count) =>
        pluralize.Select(count, LocalizationService.GetString("Unit_Byte"), LocalizationService.GetString("Unit_Bytes"));
}
