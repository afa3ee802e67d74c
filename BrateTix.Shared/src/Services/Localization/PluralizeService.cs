namespace BrateTix.Shared.Services.Localization;

/// <summary>A count of 1 takes the singular, any other count the plural.</summary>
public sealed class PluralizeService : IPluralizeService
{
    public string Select(long count, string singular, string plural) => count == 1 ? singular : plural;
}
