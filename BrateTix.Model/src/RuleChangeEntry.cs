namespace BrateTix.Model;

/// <summary>
/// One row of <see cref="SqliteCoreDatabase.GetChangesToEntries"/>.
/// Pairs a localization key with the format args the caller would
/// pass to <see cref="ILocalization.Get(string, object[])"/> when
/// rendering the description sentence.
/// </summary>
public sealed record RuleChangeEntry(string Key, params object?[] Args);
