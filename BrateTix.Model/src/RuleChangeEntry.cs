namespace BrateTix.Model;

/// <summary>
/// One row of <see cref="RuleVersionDiffer.Diff"/>.
/// Pairs a localization key with the format args the caller would
/// pass to <see cref="PatchRepository.CommentEntryFormatter"/> when
/// rendering the description sentence.
/// </summary>
public sealed record RuleChangeEntry(string Key, params object?[] Args);
